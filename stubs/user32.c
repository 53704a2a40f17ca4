/* Stand-in for Windows' user32.dll under Mono, which has no IsWindowEnabled (it maps user32 to its
 * own libMonoSupportW). HmiUpdateForm asks it whether a modal box has disabled the form; here the
 * answer is always "enabled", which is what Windows says while no box is open. Built by
 * Program.csproj and tests/Tests.csproj beside Program.exe as libuser32stub.so and joined by the
 * dllmap in App.config. */
int IsWindowEnabled(void *window) { (void)window; return 1; }
