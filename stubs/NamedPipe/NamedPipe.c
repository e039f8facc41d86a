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

/* One struct serves pipes and servers; callers hold ids, not pointers, so a call with a handle
 * already disposed (the transports may close a server twice, or finalize while another thread
 * calls) finds nothing. One lock guards every handle. open: pipe connected / server not closed.
 * busy: calls using fd outside the lock; fd is only closed once busy is 0, and the last call out
 * frees a handle already released. */
typedef struct
{
	uintptr_t id;
	char *name;
	int fd;
	int open;
	int busy;
	int released;
} Handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t idle = PTHREAD_COND_INITIALIZER;
static Handle **handles;
static size_t count, capacity;
static uintptr_t last_id;

// With the lock held: registers a handle holding a copy of name (NULL for accepted pipes), the fd
// and the open flag, and returns its id, or NULL.
static void *add(const char *name, int fd, int open)
{
	size_t n = name ? strlen(name) + 1 : 0;
	Handle *h;
	if (count == capacity)
	{
		Handle **grown = realloc(handles, (capacity * 2 + 8) * sizeof(*handles));
		if (!grown)
			return NULL;
		handles = grown;
		capacity = capacity * 2 + 8;
	}
	if (!(h = calloc(1, sizeof(*h) + n)))
		return NULL;
	h->name = name ? memcpy(h + 1, name, n) : NULL;
	h->id = ++last_id;
	h->fd = fd;
	h->open = open;
	handles[count++] = h;
	return (void *)h->id;
}

// With the lock held: the live handle with this id, or NULL.
static Handle *find(void *p)
{
	size_t i;
	for (i = 0; p && i < count; i++)
	{
		if (handles[i]->id == (uintptr_t)p)
			return handles[i];
	}
	return NULL;
}

// With the lock held: forgets the id of h, and frees h if no call is using it any more.
static void release(Handle *h)
{
	size_t i;
	for (i = 0; i < count; i++)
	{
		if (handles[i] == h)
		{
			handles[i] = handles[--count];
			break;
		}
	}
	h->released = 1;
	if (h->busy == 0)
		free(h);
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

// Starts a blocking call: returns the fd and counts the call in *h, or -1 when closed or unknown.
static int begin(void *p, Handle **h)
{
	int fd = -1;
	pthread_mutex_lock(&lock);
	*h = find(p);
	if (*h && (*h)->open && (*h)->fd >= 0)
	{
		fd = (*h)->fd;
		(*h)->busy++;
	}
	pthread_mutex_unlock(&lock);
	return fd;
}

// With the lock held: ends a call, shutting first if it failed; frees h if it was released.
static void end(Handle *h, int failed)
{
	h->busy--;
	if (failed || !h->open)
		shut(h);
	pthread_cond_broadcast(&idle);
	if (h->released && h->busy == 0)
		free(h);
}

// Registers a new handle under the lock; NULL when out of memory.
static void *create(const char *name, int open)
{
	void *id;
	pthread_mutex_lock(&lock);
	id = add(name ? name : "", -1, open);
	pthread_mutex_unlock(&lock);
	return id;
}

// Creates an unconnected client handle for the pipe name; the timeout is not used.
void *CreatePipeClient(const char *name, int64_t timeout)
{
	(void)timeout;
	return create(name, 0);
}

// Connects a client handle: 1 on success or if already open, 0 when nobody listens.
int OpenPipe(void *p)
{
	Handle *h;
	char name[sizeof(((struct sockaddr_un *)0)->sun_path)];
	int fd = -1, r = 0;
	pthread_mutex_lock(&lock);
	while ((h = find(p)) && !h->open && h->busy > 0)
		pthread_cond_wait(&idle, &lock);
	if (h && !h->open && h->name && strlen(h->name) < sizeof(name))
		strcpy(name, h->name);
	else
		name[0] = 0;
	r = h && h->open;
	pthread_mutex_unlock(&lock);
	if (r || !name[0] || (fd = open_socket(name, 0)) < 0)
		return r;
	pthread_mutex_lock(&lock);
	h = find(p);
	if (!h || h->open || h->fd >= 0)
		close(fd);
	else
	{
		h->fd = fd;
		h->open = 1;
	}
	r = h && h->open;
	pthread_mutex_unlock(&lock);
	return r;
}

// Returns 1 while the pipe is connected, 0 otherwise.
int IsOpenPipe(void *p)
{
	Handle *h;
	int r;
	pthread_mutex_lock(&lock);
	h = find(p);
	r = h && h->open;
	pthread_mutex_unlock(&lock);
	return r;
}

// Blocks for at least one byte and returns the count; 0 (and closed) on end of stream or error.
int ReadPipe(void *p, void *buf, uint32_t len)
{
	Handle *h;
	ssize_t n;
	int fd;
	if (!buf || len == 0 || (fd = begin(p, &h)) < 0)
		return 0;
	do
		n = recv(fd, buf, len, 0);
	while (n < 0 && errno == EINTR);
	pthread_mutex_lock(&lock);
	end(h, n <= 0);
	pthread_mutex_unlock(&lock);
	return n > 0 ? (int)n : 0;
}

// Writes all len bytes without ever raising SIGPIPE; an error closes the pipe.
void WritePipe(void *p, const void *buf, uint32_t len)
{
	Handle *h;
	const char *b = buf;
	ssize_t n;
	int fd;
	if (!buf || len == 0 || (fd = begin(p, &h)) < 0)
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
	pthread_mutex_lock(&lock);
	end(h, len > 0);
	pthread_mutex_unlock(&lock);
}

// Disconnects the pipe, waking any blocked read; a client handle may be opened again.
void ClosePipe(void *p)
{
	Handle *h;
	pthread_mutex_lock(&lock);
	if ((h = find(p)))
		shut(h);
	pthread_mutex_unlock(&lock);
}

// Closes the pipe and forgets the handle; a blocked call still returning frees it as it leaves.
void DisposePipe(void *p)
{
	Handle *h;
	pthread_mutex_lock(&lock);
	if ((h = find(p)))
	{
		shut(h);
		release(h);
	}
	pthread_mutex_unlock(&lock);
}

// Creates a server handle for the pipe name; it binds only in ListenPipeServer. bufSize is unused.
void *CreatePipeServer(const char *name, uint32_t bufSize)
{
	(void)bufSize;
	return create(name, 1);
}

// Binds the abstract name and listens; if the name is taken the server stays idle and accepts fail.
void ListenPipeServer(void *p)
{
	Handle *h;
	pthread_mutex_lock(&lock);
	if ((h = find(p)) && h->open && h->fd < 0)
		h->fd = open_socket(h->name, 1);
	pthread_mutex_unlock(&lock);
}

// Blocks for a client and returns its connected pipe handle, or NULL when closed or not listening.
void *AcceptPipeServer(void *p)
{
	Handle *h;
	void *c = NULL;
	int fd, s;
	if ((fd = begin(p, &h)) < 0)
		return NULL;
	do
		s = accept4(fd, NULL, NULL, SOCK_CLOEXEC);
	while (s < 0 && errno == EINTR);
	pthread_mutex_lock(&lock);
	if (s >= 0 && (!h->open || !(c = add(NULL, s, 1))))
		close(s);
	end(h, s < 0);
	pthread_mutex_unlock(&lock);
	return c;
}

// Stops listening and wakes any blocked accept; safe to call twice.
void ClosePipeServer(void *p)
{
	ClosePipe(p);
}

// Closes and forgets the server; an accept still returning frees it as it leaves.
void DeletePipeServer(void *p)
{
	DisposePipe(p);
}
