/* Stand-in for kernel32's WriteFile on Linux: the handle holds a file descriptor. */
#include <stdint.h>
#include <unistd.h>

int WriteFile(void *file, const void *buffer, uint32_t bytes_to_write, uint32_t *bytes_written, void *overlapped)
{
    ssize_t written = write((int)(intptr_t)file, buffer, bytes_to_write);
    (void)overlapped;
    *bytes_written = written < 0 ? 0 : (uint32_t)written;
    return written >= 0;
}
