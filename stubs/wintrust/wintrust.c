/*
 * Stand-in for Windows' wintrust.dll under Mono: WinVerifyTrust, which Lanralin's
 * Utils.Security calls before it starts a program (FensaVio.Misc.RunProcess: the client's local
 * core, mdde2acewin, TalsaDex) to check its Authenticode signature. This machine has no
 * Authenticode trust store, so every file answers as an unsigned file does on Windows
 * (TRUST_E_NOSIGNATURE): the check stays in force and such programs are not started. Built by
 * Lanralin.csproj into libwintrust.so, which Lanralin.dll.config
 * maps wintrust.dll to with a dllmap.
 */

#define TRUST_E_NOSIGNATURE 0x800B0100

int WinVerifyTrust(void *hwnd, void *pgActionID, void *pWVTData)
{
    return (int)TRUST_E_NOSIGNATURE;
}
