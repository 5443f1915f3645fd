/* Stand-in for Windows' wintrust.dll under Mono (not available on Linux). WinVerifyTrust finds no
 * Authenticode signature on any file, TRUST_E_NOSIGNATURE, which is what Windows answers for this
 * project's unsigned builds, so the publisher pin refuses them with its own message. */
unsigned int WinVerifyTrust(void *window, void *action, void *data)
{
    (void)window; (void)action; (void)data;
    return 0x800B0100u;
}
