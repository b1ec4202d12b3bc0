/*
 * Static helpers that open a link through the shell, write an HTML string to a temp file and build
 * paths under the user's application data folder from settings values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace cyvora.Utilities
{
    public class HelperFunctions
    {
        public static bool openURL(String url)
        {
            try
            {
                // With UseShellExecute the string is passed to the OS shell, which opens it with
                // its default handler. The three caught failures are logged and return false, and
                // other exceptions propagate.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch(ObjectDisposedException e)
            {
              Trace.WriteLine("ObjectDisposedException: " + e.Message + e.StackTrace);
            }
            catch (FileNotFoundException e)
            {
              Trace.WriteLine("FileNotFoundException: " + e.Message + e.StackTrace);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
              Trace.WriteLine("Win32Exception: " + e.Message + e.StackTrace);
            }
            return false;
        }

        public static string getTmpfilePathForHtmlResource(String resource)
        {
            try
            {
                // The file name is fixed, so each call overwrites the previous file. Only
                // SecurityException is caught, returning an empty string; other I/O errors
                // propagate to the caller.
                String path = System.IO.Path.Combine (Path.GetTempPath(), "Cyvora_Error.html");
                      
                // Create or overwrite the file.
                System.IO.StreamWriter sw = System.IO.File.CreateText(path);

                // Write a line of text to the file
                sw.Write(resource);
                // Flush the stream
                sw.Flush();

                // Close the file
                sw.Close();

                return path;
            }
            catch (SecurityException)
            {
                return "";
            }
        }

        public static string getApplicationDataPath()
        {
            // ApplicationData is the per-user roaming folder, and the subfolder name comes from
            // the folder_appdata setting.
            string AppDataDirectory  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(AppDataDirectory,Properties.Settings.Default.folder_appdata);
        }

        public static string getResourcePathFromApplicationData(string name)
        {
            // Builds the path from the folder_resources setting and name without checking that the
            // file exists.
            return Path.Combine(getApplicationDataPath(), Properties.Settings.Default.folder_resources, name);
        }
    }
}
