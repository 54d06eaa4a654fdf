/* Stand-in for dwmapi.dll (Windows' desktop window manager) on Linux: X11 windows have no DWM
 * title-bar attributes, so DwmSetWindowAttribute accepts the request and returns S_OK. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) {
  (void)window; (void)attribute; (void)value; (void)size;
  return 0;
}
