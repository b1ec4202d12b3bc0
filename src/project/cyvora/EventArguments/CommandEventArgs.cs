/*
 * Carries a command string, an asTask flag and a list of extra parameters as event data, all
 * exposed read-only. The two shorter constructors chain to the full one: they default asTask to
 * false and pass a new empty list, so optionalParams is null only if the full constructor is given
 * null.
 */
using System.Collections.Generic;

namespace cyvora.EventArguments
{
    public class CommandEventArgs : System.EventArgs
    {
        #region memberVariables
        private string _command;
        private bool _asTask;

        private List<object> _optionalParams;
        #endregion

        #region properties
        public string command
        {
            get { return _command; }
        }

        public bool asTask
        {
            get { return _asTask; }
        }

        public List<object> optionalParams
        {
            get { return _optionalParams; }
        }
        #endregion

        #region constructors
        public CommandEventArgs(string command, bool asTask, List<object> optionalParams)
        {
            // The list reference is stored as given, so the caller and every handler share the
            // same list and see each other's changes.
            _optionalParams = optionalParams;
            _command = command;
            _asTask = asTask;
        }

        public CommandEventArgs(string command, bool asTask) : this(command, asTask, new List<object>())
        {
        }

        public CommandEventArgs(string command) : this(command, false, new List<object>())
        {
        }
        #endregion
    }
}
