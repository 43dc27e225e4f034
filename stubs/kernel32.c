/* Stand-in for the one kernel32 (Windows) function Program.Main calls; built into libkernel32.so
   so Mono's DllImport("kernel32") finds it. There is no DLL search order to change here. */
int SetDefaultDllDirectories(unsigned int directoryFlags)
{
    (void)directoryFlags;
    return 1;
}
