/* Stand-in for Windows' kernel32.dll under Mono: only the two calls that ClientOutput makes.
 * Handles are file descriptors; a failed write leaves errno for Marshal.GetLastWin32Error. */
#include <stdint.h>
#include <unistd.h>

intptr_t GetStdHandle(int which) {
    return which == -11 ? STDOUT_FILENO : -1;
}

int WriteFile(intptr_t file, const void *bytes, uint32_t count, uint32_t *written,
              void *overlapped) {
    ssize_t done = write((int)file, bytes, count);
    (void)overlapped;
    *written = done < 0 ? 0 : (uint32_t)done;
    return done >= 0;
}
