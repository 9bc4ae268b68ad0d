/*
 * Stand-in for Windows' kernel32.dll AttachConsole, for running the cleaner under Mono.
 * Mono maps "kernel32.dll" to its own process, so a library that exports the symbol and
 * is loaded through LD_PRELOAD is found by the DllImport lookup.
 * On Linux the process already writes to its parent's terminal: there is nothing to
 * attach, and the call reports success (a non-zero BOOL).
 */
int AttachConsole(int process_id)
{
    (void)process_id;
    return 1;
}
