/* Stand-in for Windows' dwmapi.dll on Linux, built as libdwmapi.so beside the exe. It answers as
   the Desktop Window Manager of Windows 11 does: composition is always on, and window attributes
   and the frame extension are taken (there is no compositor here to draw them). */
#include "common.h"

HRESULT DwmSetWindowAttribute(HANDLE window, DWORD attribute, const void *value, DWORD size) { return 0; }
HRESULT DwmIsCompositionEnabled(BOOL *enabled) { *enabled = 1; return 0; }
HRESULT DwmExtendFrameIntoClientArea(HANDLE window, const void *margins) { return 0; }
