/* Stand-in for user32.dll's SetForegroundWindow, built into libuser32.so beside MelvoZa.exe:
   there is no window to bring forward here, so it only answers that it did. */
int SetForegroundWindow(void *hWnd)
{
	return 1;
}
