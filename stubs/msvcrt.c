/*
 * Stand-in for _controlfp from the Windows C runtime msvcrt.dll, for CANIO.CANHandler on Linux.
 * It keeps the control word that the caller writes and hands it back, but applies it to no
 * floating-point unit: the setting changes nothing, as on ARM and x64 Windows.
 * Built as msvcrt.dll.so, the name .NET on Linux probes first for DllImport("msvcrt.dll").
 */
static unsigned int mu32_controlWord;

unsigned int _controlfp(unsigned int u32_new, unsigned int u32_mask)
{
    mu32_controlWord = (mu32_controlWord & ~u32_mask) | (u32_new & u32_mask);
    return mu32_controlWord;
}
