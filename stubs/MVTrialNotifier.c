/* Stand-in for the tray notifier MVTrialNotifier.exe, which the installer starts and the removal
   closes by name: it shows nothing and stays running until it is closed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
