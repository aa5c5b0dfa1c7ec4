namespace SleeveDiscoPrep;

internal static class Program
{
    /// <summary>
    /// The QA flags of MainForm's command line; any of them makes this a test run.
    /// </summary>
    private static readonly string[] QaFlags =
        { "--smoke-test", "--disco-test", "--pipeline-test", "--recovery-test", "--ui-report", "--screenshot", "--qa-track", "--qa-blank" };

    [STAThread]
    private static void Main(string[] args)
    {
        Paths.IsTestRun = args.Any(QaFlags.Contains);
        Application.EnableVisualStyles();
        Application.Run(new MainForm(args));
    }
}
