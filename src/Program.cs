namespace SortMyPics;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SortMyPics.Core;
using SortMyPics.UI;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Set before any form is created, so every window starts in dark mode.
        Application.SetColorMode(SystemColorMode.Dark);
        // Catch exceptions on the UI thread ourselves and report them.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException+=(_, e)=>Report(e.Exception);
        // Exceptions from other threads end up here. The process still ends after this handler,
        // and non-Exception objects are not reported.
        AppDomain.CurrentDomain.UnhandledException+=(_, e)=>
        {
            if (e.ExceptionObject is Exception ex) Report(ex);
        };

        // Off the UI thread so it does not slow startup.
        Task.Run(CloudFiles.Recover);

        // "--view" needs at least one path. Missing files are dropped, and if none remain the main
        // window opens instead.
        if (args.Length>=2 && args[0].Equals("--view",StringComparison.OrdinalIgnoreCase))
        {
            var paths = args.Skip(1).Where(File.Exists).ToList();
            if (paths.Count>0)
            {
                Application.Run(PhotoViewer.Standalone(paths)); return;
            }
        }
        Application.Run(new MainForm());
    }

    /// <summary>
    /// Each step has its own catch, so a failed log write still shows the dialog and nothing
    /// escapes back into the exception handlers.
    /// </summary>
    static void Report(Exception ex)
    {
        // Into the log that exists for exactly this; a bare catch would throw this away.
        try{using var log=RunLog.Daily("Crash"); log.Write("CRASH",ex.ToString());}catch{}
        try{MessageDialog.Error(null,"Something went wrong",
            ex.Message+"\n\nDetails were written to the Crash log in:\n"+AppPaths.LogFolder);}catch{}
    }
}
