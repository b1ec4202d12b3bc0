/*
 * Carries a status code plus an optional string as event data. Both properties have private
 * setters and are set only in the constructor.
 */
namespace cyvora.EventArguments
{
    public class UpdateStatusEventArgs : System.EventArgs
    {
        #region enums

        /// <summary>
        /// The codes are grouped by name prefix, one group per stage (handheld device, hand
        /// recognition, connection, measurement, startup, update). Within most groups the entries
        /// run from start or test to success, failed or canceled.
        /// </summary>
        public enum Statuscodes
        {
            HANDHELDDEVICE_RESTART_SEARCH,
            HANDHELDDEVICE_SEARCH,
            HANDHELDDEVICE_NONE,
            HANDHELDDEVICE_MULTIPLE,
            HANDHELDDEVICE_SELECTED,
            HANDHELDDEVICE_TEST,
            HANDHELDDEVICE_SUCCESS,
            HANDHELDDEVICE_FAILED,
            HANDHELDDEVICE_FAILED_BOOTLOADER,

            HANDRECOGNITION_TEST,
            HANDRECOGNITION_SUCCESS,

            INTERNETCONNECTION_TEST,
            INTERNETCONNECTION_SUCCESS,
            INTERNETCONNECTION_FAILED,

            MEASUREMENT_START,
            MEASUREMENT_READY,
            MEASUREMENT_FINISHED,
            MEASUREMENT_CANCELED,

            STARTUP_START,
            STARTUP_FINISHED,

            UPDATE_START,
            UPDATE_READY,
            UPDATE_FINISHED,
            UPDATE_CANCELED
        }
        #endregion


        public string AdditionalData { get; private set; }
        public Statuscodes StatusCode { get; private set; }

        /// <summary>
        /// When additionalData is omitted it stays null, so handlers must allow for a null
        /// AdditionalData.
        /// </summary>
        public UpdateStatusEventArgs(Statuscodes statuscode, string additionalData = null)
        {
            StatusCode = statuscode;
            AdditionalData = additionalData;
        }
    }
}
