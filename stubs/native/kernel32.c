/*
 * Stand-in for the Windows kernel32 console control handler API that the agent calls
 * (AgentApplication.NativeMethods.SetConsoleCtrlHandler, DllImport "kernel32").
 *
 * SetConsoleCtrlHandler(handler, add) registers (add = TRUE) or removes (add = FALSE) a
 * handler; with a NULL handler it makes the process ignore Ctrl+C (TRUE) or stop ignoring it
 * (FALSE), as on Windows. SIGINT stands for Ctrl+C (CTRL_C_EVENT, 0) and SIGTERM for closing
 * the console (CTRL_CLOSE_EVENT, 2).
 *
 * The handlers are managed delegates, which must not run inside a signal handler: the
 * signal handler only writes the event to a pipe, and a dispatch thread reads it and calls
 * the handlers there, the last registered first, until one returns TRUE (as Windows calls
 * them on a thread of its own). When none is registered, the signal's default action ends
 * the process, like Windows' default handler. When they all return FALSE nothing more is
 * done here: the agent's handler has already aborted the run and set the exit code, and
 * the agent's Main returns.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef BOOL (*PHANDLER_ROUTINE)(unsigned int ctrlType);

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static PHANDLER_ROUTINE *handlers;
static size_t handlerCount;
static int ignoreCtrlC;
static int eventPipe[2] = { -1, -1 };
static int started;

static void on_signal(int signalNumber)
{
	unsigned char event = signalNumber == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT;
	int savedErrno = errno;

	if (write(eventPipe[1], &event, 1) < 0)
	{
		/* nothing can be done in a signal handler */
	}
	errno = savedErrno;
}

static void end_by_signal(int signalNumber)
{
	signal(signalNumber, SIG_DFL);
	raise(signalNumber);
}

/* Calls the handlers for each event read from the pipe. */
static void *dispatch(void *unused)
{
	unsigned char event;

	(void)unused;
	for (;;)
	{
		PHANDLER_ROUTINE *snapshot = NULL;
		size_t count, i;
		ssize_t got = read(eventPipe[0], &event, 1);

		if (got < 0 && errno == EINTR)
			continue;
		if (got <= 0)
			return NULL;

		pthread_mutex_lock(&lock);
		if (event == CTRL_C_EVENT && ignoreCtrlC)
		{
			pthread_mutex_unlock(&lock);
			continue;
		}
		count = handlerCount;
		if (count > 0)
		{
			snapshot = malloc(count * sizeof(*snapshot));
			if (snapshot != NULL)
				memcpy(snapshot, handlers, count * sizeof(*snapshot));
		}
		pthread_mutex_unlock(&lock);

		if (count == 0 || snapshot == NULL)
		{
			free(snapshot);
			end_by_signal(event == CTRL_C_EVENT ? SIGINT : SIGTERM);
			continue;
		}
		for (i = count; i-- > 0;)
		{
			if (snapshot[i](event))
				break;
		}
		free(snapshot);
	}
}

/* Creates the pipe and the dispatch thread and catches SIGINT and SIGTERM, once. */
static BOOL start(void)
{
	struct sigaction action;
	pthread_attr_t attributes;
	pthread_t thread;
	int i;

	if (started)
		return 1;
	if (pipe(eventPipe) != 0)
		return 0;
	for (i = 0; i < 2; i++)
		fcntl(eventPipe[i], F_SETFD, FD_CLOEXEC);
	fcntl(eventPipe[1], F_SETFL, O_NONBLOCK);

	pthread_attr_init(&attributes);
	pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
	if (pthread_create(&thread, &attributes, dispatch, NULL) != 0)
	{
		pthread_attr_destroy(&attributes);
		close(eventPipe[0]);
		close(eventPipe[1]);
		eventPipe[0] = eventPipe[1] = -1;
		return 0;
	}
	pthread_attr_destroy(&attributes);

	memset(&action, 0, sizeof(action));
	action.sa_handler = on_signal;
	sigemptyset(&action.sa_mask);
	action.sa_flags = SA_RESTART;
	sigaction(SIGINT, &action, NULL);
	sigaction(SIGTERM, &action, NULL);
	started = 1;
	return 1;
}

BOOL SetConsoleCtrlHandler(PHANDLER_ROUTINE handler, BOOL add)
{
	BOOL result = 1;
	size_t i;

	pthread_mutex_lock(&lock);
	if (handler == NULL)
	{
		ignoreCtrlC = add != 0;
		result = start();
	}
	else if (add)
	{
		PHANDLER_ROUTINE *grown = realloc(handlers, (handlerCount + 1) * sizeof(*handlers));

		if (grown == NULL || !start())
		{
			if (grown != NULL)
				handlers = grown;
			result = 0;
		}
		else
		{
			handlers = grown;
			handlers[handlerCount++] = handler;
		}
	}
	else
	{
		/* removes the last registration of the handler; FALSE when it is not registered */
		result = 0;
		for (i = handlerCount; i-- > 0;)
		{
			if (handlers[i] == handler)
			{
				memmove(handlers + i, handlers + i + 1, (handlerCount - i - 1) * sizeof(*handlers));
				handlerCount--;
				result = 1;
				break;
			}
		}
	}
	pthread_mutex_unlock(&lock);
	return result;
}
