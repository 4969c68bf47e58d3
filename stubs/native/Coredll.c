/*
 * Stands for coredll.dll of a Windows CE device, as the Shell (Shell/src/shell.cs) calls it:
 * KernelIoControl answers IOCTL_HAL_GET_DEVICEID with a fixed stand-in DEVICE_ID the way a device's HAL
 * does (ERROR_INSUFFICIENT_BUFFER and the needed size first, then the DEVICE_ID); GetLastError gives the
 * thread's last error. The error is also left in errno, which Mono reads for SetLastError=true.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;

#define TRUE 1
#define FALSE 0
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122
#define IOCTL_HAL_GET_DEVICEID 0x01010054	/* CTL_CODE(FILE_DEVICE_HAL, 21, METHOD_BUFFERED, FILE_ANY_ACCESS) */

/* The stand-in device's ids. */
static const unsigned char preset_id[] = { 'S', 'T', 'A', 'N', 'D', 'I', 'N', '1' };
static const unsigned char platform_id[] = { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF1,
	0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0x01 };

static __thread DWORD last_error;

static void set_last_error(DWORD error)
{
	last_error = error;
	errno = (int)error;
}

DWORD GetLastError(void)
{
	errno = (int)last_error;
	return last_error;
}

BOOL KernelIoControl(DWORD dwIoControlCode, void *lpInBuf, DWORD nInBufSize, void *lpOutBuf, DWORD nOutBufSize, DWORD *lpBytesReturned)
{
	/* DEVICE_ID: dwSize, dwPresetIDOffset, dwPresetIDBytes, dwPlatformIDOffset, dwPlatformIDBytes, then the ids */
	DWORD header[5];
	DWORD size = sizeof header + sizeof preset_id + sizeof platform_id;
	(void)lpInBuf;
	(void)nInBufSize;

	if (dwIoControlCode != IOCTL_HAL_GET_DEVICEID)
	{
		set_last_error(ERROR_NOT_SUPPORTED);
		return FALSE;
	}
	if (lpOutBuf == NULL || nOutBufSize < size)
	{
		if (lpOutBuf != NULL && nOutBufSize >= sizeof(DWORD))
		{
			memcpy(lpOutBuf, &size, sizeof size);
		}
		if (lpBytesReturned != NULL)
		{
			*lpBytesReturned = size;
		}
		set_last_error(ERROR_INSUFFICIENT_BUFFER);
		return FALSE;
	}

	header[0] = size;
	header[1] = sizeof header;
	header[2] = sizeof preset_id;
	header[3] = sizeof header + sizeof preset_id;
	header[4] = sizeof platform_id;
	memcpy(lpOutBuf, header, sizeof header);
	memcpy((unsigned char *)lpOutBuf + header[1], preset_id, sizeof preset_id);
	memcpy((unsigned char *)lpOutBuf + header[3], platform_id, sizeof platform_id);
	if (lpBytesReturned != NULL)
	{
		*lpBytesReturned = size;
	}
	return TRUE;
}
