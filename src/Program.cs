/*
 * Runs in one of two ways. With exactly two arguments, a recognised report mode and an output
 * path, it runs one device scan and writes its JSON without any UI. Otherwise it starts the
 * Windows Forms application and reopens a studio window for each machine returned through
 * NextMachine until none is given.
 */
using System.Windows.Forms;

namespace BribeTor;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        (string Mode, string OutputPath)? reportRequest = args is { Length: 2 }
            ? (args[0], args[1])
            : null;
        if (reportRequest is { Mode: "--report" or "--read-machine" or "--read-jobs" or "--read-limits" or "--read-position"} report)
        {
            // "--report" reaches the Descriptors arm through the default case; any other
            // two-argument input falls through to the UI.
            var query = report.Mode switch
            {
                "--read-machine" => ControllerQuery.Firmware, "--read-jobs" => ControllerQuery.StoredJobs,
                "--read-limits" => ControllerQuery.TravelLimits, "--read-position" => ControllerQuery.Position,
                _ => ControllerQuery.Descriptors
            };
            var scan = DeviceScan.Read(query);
            File.WriteAllText(report.OutputPath, scan.ToJson());
            return 0;
        }

        ApplicationConfiguration.Initialize();
        StudioMachine? machine = MachineSelectionDialog.Choose();
        while (machine is not null)
        {
            using var form = new StudioForm(machine.Value);
            Application.Run(form);
            machine = form.NextMachine;
        }
        return 0;
    }
}
