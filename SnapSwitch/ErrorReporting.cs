using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using Microsoft.Phone.Tasks;
using SnapSwitch.Controls;

namespace SnapSwitch
{
    /// <summary>
    /// A simple class to assist error reporting.  Simply call SaveErrorReport() from
    /// a try / catch block and when the application enters a fresh state, call
    /// CheckForSavedErrorReportAsync() to offer the user to send the saved report by email.
    /// </summary>
    public static class ErrorReporting
    {
        /// <summary>
        /// Only one report is kept; each save overwrites this file.
        /// </summary>
        private static readonly string errorFileName = "error.txt";

        /// <summary>
        /// Opens isolated storage and writes out the error file in the format:
        ///     line 1 - summary line (name of the exception class and stack trace method at top of stack) 
        ///     line 2.. - detail error report, which is generated here from ex.ToString() plus other information such as 
        ///     app and OS version.
        /// </summary>
        /// <param name="ex">the exception to save as an error report</param>
        public static void SaveErrorReport(Exception ex)
        {
            try
            {
                // The first line written is the summary used as the email subject; everything
                // after it is the body.
                string summary = ex.GetType().Name;
                string methodAtTopOfStack = GetMethodAtTopOfStack(ex.StackTrace);
                if(!string.IsNullOrEmpty(methodAtTopOfStack))
                    summary += " at " + methodAtTopOfStack;
                string details = GetEnvironmentInfo() + "\n" + ex.ToString();
                // Any failure while writing is swallowed so that reporting an error can never
                // throw a new one.
                using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (StreamWriter sw = new StreamWriter(isolatedStorage.CreateFile(errorFileName)))
                    {
                        sw.WriteLine(summary);
                        sw.WriteLine(details);
                    }
                }
            }
            catch
            {
                //nothing can really be done here
            }
        }

        /// <summary>
        /// Returns the first item in the stack trace that belongs to the namespace of the App class, or null
        /// if no such item can be found.
        /// </summary>
        private static string GetMethodAtTopOfStack(string stackTrace)
        {
            //the app's namespace is the full name of the App class without the trailing ".App"
            string appNamespace = typeof(App).FullName;
            // Drops the trailing ".App" (4 characters), leaving the namespace prefix that frames
            // are matched against.
            appNamespace = appNamespace.Substring(0, appNamespace.Length - 4);
            // StackTrace can be null, which throws here; SaveErrorReport's catch absorbs that and
            // no report is saved.
            foreach(string line in stackTrace.Split('\n'))
            {
                string processedLine = line.Trim();
                if(processedLine.StartsWith("at "))
                {
                    //strip out "at " prefix (which is language-specific)
                    processedLine = processedLine.Substring(3).TrimStart();
                }
                // Only frames in the app's namespace count, so framework frames above them are
                // skipped.
                if(processedLine.StartsWith(appNamespace + "."))
                {
                    //strip out namespace prefix
                    processedLine = processedLine.Substring(appNamespace.Length + 1);
                    //get the method name
                    int parenthesisPos = processedLine.IndexOf('(');
                    // For "Ns.Page.OnClick(Object)" this returns "Page.OnClick"; frames without a
                    // parenthesis are skipped.
                    if(parenthesisPos >= 0)
                    {
                        return processedLine.Substring(0, parenthesisPos);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the isolated storage for an error-report file, asks
        /// the user if they want to submit a report (if one is found) and sends an error report.
        /// </summary>
        public static async Task CheckForSavedErrorReportAsync()
        {
            //keep this method pretty safe because the error reporting dialog could be shown after the app restarts on error,
            //which would kick off the reporting dialog again - app would never work!
            //this call is a non-awaited one, so even if CheckForSavedErrorReportAsync() throws, app will not terminate
            try
            {
                string summary = null;
                string details = null;

                using(var isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // The report is read and deleted before the dialog appears, so it is
                        // offered only once even if the app then crashes.
                        if(isolatedStorage.FileExists(errorFileName))
                        {
                            using(var reader = new StreamReader(isolatedStorage.OpenFile(errorFileName, FileMode.Open, FileAccess.Read)))
                            {
                                summary = reader.ReadLine();
                                // ReadLine gives null for an empty file, so an empty or truncated
                                // report is deleted without being shown.
                                details = reader.ReadToEnd();
                            }
                            //put this in a try/catch block because if the app crashes after sending the report, we can expect it to
                            //keep crashing endlessly since we can't seem to delete the file...
                            try
                            {
                                isolatedStorage.DeleteFile(errorFileName);
                            }
                            catch
                            {
                            }
                        }
                    }

                // Both parts must be present; a file holding only a summary line still returns an
                // empty, non-null details string.
                if(summary != null && details != null)
                {
                    var result = await TaskDialog.ShowDialogAsync("PreviousApplicationError", details);
                    if(result == DialogResult.OK)
                    {
                        EmailErrorReport(summary, details);
                    }
                }
            }
            catch
            {
            }
        }

        //send an error report via email
        /// <summary>
        /// Submits an error report via email.
        /// </summary>
        /// <param name="title">The title of the error report, which can also be used as the default email subject.</param>
        /// <param name="details">The contents of the error report, which can be used as the email body.</param>
        public static void SubmitErrorReport(string title, string details)
        {
            //do this in a try/catch because we don't want to cause more problems than we already have
            try
            {
                // The environment header is added here because these details did not go through
                // SaveErrorReport.
                details = GetEnvironmentInfo() + "\n" + details;
                EmailErrorReport(title, details);
            }
            catch
            {
            }
        }

        public static string GetEnvironmentInfo()
        {
            App app = App.Current;
            return
                "App version: " + app.Version + (App.IsTrial ? " (trial)" : string.Empty) + "\n" +
                (app.Controller != null && app.Controller.FirmwareVersion != null ? "ISY version: " + app.Controller.FirmwareVersion + "\n" : string.Empty) +
                "OS version: " + Environment.OSVersion.Version + "\n";
        }

        private static void EmailErrorReport(string title, string details)
        {
            //pop up the mail task with the new info
            var task = new EmailComposeTask();

            task.To = "support@switchapp.example";
            task.Subject = "Snap Switch error report - " + title;
            // The leading blank lines leave room for the user to write above the report.
            task.Body = "\n\n\n" + details + "\n";

            //show the compose interface
            task.Show();
        }
    }
}
