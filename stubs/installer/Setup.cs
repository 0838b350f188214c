// Stand-in for the SydeVex installer (SydeVexSetup.exe), a published build of the
// product that isn't fetched here. It prints one line and exits; the broker
// stand-in serves its bytes at /download/SydeVexSetup.exe.
internal static class Setup
{
    private static void Main()
    {
        System.Console.WriteLine("SydeVexSetup stand-in: the installer opened; nothing is installed.");
    }
}
