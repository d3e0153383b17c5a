// Stands in for the ApplicationConfiguration class that the Windows Forms generator writes for
// .NET 6 and later; compiled into the net48 build only.
namespace AgentGate;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
