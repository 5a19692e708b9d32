/* Stand-in for the game process EliteDangerous64.exe: it only stays alive until stopped
 * (SIGTERM/SIGINT), so a process named EliteDangerous64 is seen running. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
