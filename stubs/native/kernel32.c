/*
 * Stand-in for the few kernel32.dll calls the PC agent makes (Mono sends DllImport("kernel32.dll")
 * here through a dllmap in ~/.mono/config). Consoles become processes and Ctrl+C becomes SIGINT:
 * the PC Agent Service stops its child by attaching to it and sending it Ctrl+C while ignoring it
 * itself; the Uploader's SetThreadExecutionState only keeps the flags. BOOL = int, DWORD = uint32.
 */
#include <signal.h>
#include <stdint.h>
#include <sys/types.h>

static pid_t attached;
static struct sigaction saved;
static uint32_t state;

/* true while process pid lives; it becomes the target of GenerateConsoleCtrlEvent */
int AttachConsole(uint32_t pid)
{
	if (kill((pid_t)pid, 0))
		return 0;
	attached = (pid_t)pid;
	return 1;
}

int FreeConsole(void)
{
	attached = 0;
	return 1;
}

/* Only the NULL handler is supported: add ignores SIGINT here, remove restores what was before. */
int SetConsoleCtrlHandler(void *handler, int add)
{
	struct sigaction ign = { .sa_handler = SIG_IGN };
	if (!handler)
		sigaction(SIGINT, add ? &ign : &saved, add ? &saved : 0);
	return 1;
}

/* CTRL_C_EVENT (0) sends SIGINT to the attached process; the group argument is ignored. */
int GenerateConsoleCtrlEvent(uint32_t event, uint32_t group)
{
	return event == 0 && attached > 0 && kill(attached, SIGINT) == 0;
}

/* Keeps the flags; returns the previous ones. */
uint32_t SetThreadExecutionState(uint32_t flags)
{
	uint32_t prev = state;
	state = flags;
	return prev;
}
