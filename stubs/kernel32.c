/* Stand-in for kernel32.dll under Mono: the standard handles are file descriptors 0 and 1, and
   every transfer finishes at once, so nothing is ever pending. */
#include <stdint.h>
#include <unistd.h>

typedef struct { uintptr_t status, moved; unsigned offset, offsetHigh; void *event; } Overlapped;

intptr_t GetStdHandle(int which) {
	return which == -10 ? 0 : which == -11 ? 1 : -1;
}

static int Done(long moved, int *done, Overlapped *pending) {
	*done = moved < 0 ? 0 : (int)moved;
	pending->moved = *done;
	return moved >= 0;
}

int ReadFile(intptr_t handle, void *buffer, int count, int *done, Overlapped *pending) {
	return Done(read(handle, buffer, count), done, pending);
}

int WriteFile(intptr_t handle, void *buffer, int count, int *done, Overlapped *pending) {
	return Done(write(handle, buffer, count), done, pending);
}

int GetOverlappedResult(intptr_t handle, Overlapped *pending, int *done, int wait) {
	*done = (int)pending->moved;
	return 1;
}
