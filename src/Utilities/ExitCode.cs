/*
 * Names the process exit codes: 0 for success and a distinct value from 1 to 6 for each kind of
 * failure.
 */
namespace EvveBex.IdentityBridge.Agent.Utilities;

public static class ExitCode
{
    public static int Success => 0;
    public static int InvalidArguments => 1;
    public static int InstallFailed => 2;
    public static int UninstallFailed => 3;
    public static int GenericError => 4;
    public static int StartFailed => 5;
    public static int StopFailed => 6;
}
