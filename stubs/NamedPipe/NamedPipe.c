/* Stand-in for the native NamedPipe library the named-pipe transports import (a Windows binary of
 * another program); here the same entry points over Unix-domain stream sockets in the abstract
 * namespace, one socket name per pipe name, so nothing is left on disk. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>

/* One struct serves pipes and servers. open: pipe connected / server not closed. busy: calls
 * using fd outside the lock; fd is only closed once busy is 0, and the last call out frees a
 * handle already released. */
typedef struct
{
	pthread_mutex_t lock;
	pthread_cond_t idle;
	char *name;
	int fd;
	int open;
	int busy;
	int released;
} Handle;

// Allocates a handle holding a copy of name (NULL for accepted pipes), the fd and the open flag.
static Handle *new_handle(const char *name, int fd, int open)
{
	size_t n = name ? strlen(name) + 1 : 0;
	Handle *h = calloc(1, sizeof(*h) + n);
	if (!h)
		return NULL;
	h->name = name ? memcpy(h + 1, name, n) : NULL;
	pthread_mutex_init(&h->lock, NULL);
	pthread_cond_init(&h->idle, NULL);
	h->fd = fd;
	h->open = open;
	return h;
}

// Unlocks h and frees it if it was released and no call is using it any more.
static void unlock_or_free(Handle *h)
{
	int gone = h->released && h->busy == 0;
	pthread_mutex_unlock(&h->lock);
	if (gone)
	{
		pthread_cond_destroy(&h->idle);
		pthread_mutex_destroy(&h->lock);
		free(h);
	}
}

// Opens a socket on the abstract name, listening if server, else connected; -1 on failure.
static int open_socket(const char *name, int server)
{
	struct sockaddr_un a;
	size_t n = strlen(name);
	socklen_t len = (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + n);
	int fd;
	if (n + 1 > sizeof(a.sun_path) || (fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0)) < 0)
		return -1;
	memset(&a, 0, sizeof(a));
	a.sun_family = AF_UNIX;
	memcpy(a.sun_path + 1, name, n);
	if (server ? bind(fd, (struct sockaddr *)&a, len) == 0 && listen(fd, 16) == 0
		: connect(fd, (struct sockaddr *)&a, len) == 0)
		return fd;
	close(fd);
	return -1;
}

// With the lock held: marks closed and shuts the socket (waking blocked calls), closing it if idle.
static void shut(Handle *h)
{
	h->open = 0;
	if (h->fd >= 0)
	{
		shutdown(h->fd, SHUT_RDWR);
		if (h->busy == 0)
		{
			close(h->fd);
			h->fd = -1;
		}
	}
}

// Starts a blocking call: returns the fd and counts the call, or -1 when closed or without socket.
static int begin(Handle *h)
{
	int fd = -1;
	pthread_mutex_lock(&h->lock);
	if (h->open && h->fd >= 0)
	{
		fd = h->fd;
		h->busy++;
	}
	pthread_mutex_unlock(&h->lock);
	return fd;
}

// With the lock held, which it gives up: ends a call, shutting first if it failed; may free h.
static void end(Handle *h, int failed)
{
	h->busy--;
	if (failed || !h->open)
		shut(h);
	pthread_cond_broadcast(&h->idle);
	unlock_or_free(h);
}

// Creates an unconnected client handle for the pipe name; the timeout is not used.
void *CreatePipeClient(const char *name, int64_t timeout)
{
	(void)timeout;
	return new_handle(name ? name : "", -1, 0);
}

// Connects a client handle: 1 on success or if already open, 0 when nobody listens.
int OpenPipe(void *p)
{
	Handle *h = p;
	int fd, r;
	if (!h)
		return 0;
	pthread_mutex_lock(&h->lock);
	while (!h->open && h->busy > 0)
		pthread_cond_wait(&h->idle, &h->lock);
	r = h->open;
	pthread_mutex_unlock(&h->lock);
	if (r || !h->name || (fd = open_socket(h->name, 0)) < 0)
		return r;
	pthread_mutex_lock(&h->lock);
	if (h->open || h->fd >= 0)
		close(fd);
	else
	{
		h->fd = fd;
		h->open = 1;
	}
	r = h->open;
	pthread_mutex_unlock(&h->lock);
	return r;
}

// Returns 1 while the pipe is connected, 0 otherwise.
int IsOpenPipe(void *p)
{
	Handle *h = p;
	int r;
	if (!h)
		return 0;
	pthread_mutex_lock(&h->lock);
	r = h->open;
	pthread_mutex_unlock(&h->lock);
	return r;
}

// Blocks for at least one byte and returns the count; 0 (and closed) on end of stream or error.
int ReadPipe(void *p, void *buf, uint32_t len)
{
	Handle *h = p;
	ssize_t n;
	int fd;
	if (!h || !buf || len == 0 || (fd = begin(h)) < 0)
		return 0;
	do
		n = recv(fd, buf, len, 0);
	while (n < 0 && errno == EINTR);
	pthread_mutex_lock(&h->lock);
	end(h, n <= 0);
	return n > 0 ? (int)n : 0;
}

// Writes all len bytes without ever raising SIGPIPE; an error closes the pipe.
void WritePipe(void *p, const void *buf, uint32_t len)
{
	Handle *h = p;
	const char *b = buf;
	ssize_t n;
	int fd;
	if (!h || !buf || len == 0 || (fd = begin(h)) < 0)
		return;
	while (len > 0)
	{
		n = send(fd, b, len, MSG_NOSIGNAL);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			break;
		b += n;
		len -= (uint32_t)n;
	}
	pthread_mutex_lock(&h->lock);
	end(h, len > 0);
}

// Disconnects the pipe, waking any blocked read; a client handle may be opened again.
void ClosePipe(void *p)
{
	Handle *h = p;
	if (!h)
		return;
	pthread_mutex_lock(&h->lock);
	shut(h);
	pthread_mutex_unlock(&h->lock);
}

// Closes the pipe and frees the handle, or leaves the freeing to a blocked call still returning.
void DisposePipe(void *p)
{
	Handle *h = p;
	if (!h)
		return;
	pthread_mutex_lock(&h->lock);
	shut(h);
	h->released = 1;
	unlock_or_free(h);
}

// Creates a server handle for the pipe name; it binds only in ListenPipeServer. bufSize is unused.
void *CreatePipeServer(const char *name, uint32_t bufSize)
{
	(void)bufSize;
	return new_handle(name ? name : "", -1, 1);
}

// Binds the abstract name and listens; if the name is taken the server stays idle and accepts fail.
void ListenPipeServer(void *p)
{
	Handle *h = p;
	if (!h)
		return;
	pthread_mutex_lock(&h->lock);
	if (h->open && h->fd < 0)
		h->fd = open_socket(h->name, 1);
	pthread_mutex_unlock(&h->lock);
}

// Blocks for a client and returns its connected pipe handle, or NULL when closed or not listening.
void *AcceptPipeServer(void *p)
{
	Handle *h = p, *c = NULL;
	int fd, s;
	if (!h || (fd = begin(h)) < 0)
		return NULL;
	do
		s = accept4(fd, NULL, NULL, SOCK_CLOEXEC);
	while (s < 0 && errno == EINTR);
	pthread_mutex_lock(&h->lock);
	if (s >= 0 && (!h->open || !(c = new_handle(NULL, s, 1))))
		close(s);
	end(h, s < 0);
	return c;
}

// Stops listening and wakes any blocked accept; safe to call twice.
void ClosePipeServer(void *p)
{
	ClosePipe(p);
}

// Closes and frees the server; an accept still returning frees it instead as it leaves.
void DeletePipeServer(void *p)
{
	DisposePipe(p);
}
