/* Stand-in for Windows' secur32.dll: GetUserNameEx fails as it does for a local account with no user principal name. */
#include <stdint.h>

int GetUserNameEx(int nameFormat, uint16_t *name, uint32_t *size)
{
	*size = 0;
	return 0;
}
