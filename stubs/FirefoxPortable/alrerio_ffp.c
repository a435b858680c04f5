/* Stand-in for the browser window that Firefox Portable opens: prints the address it was
   given and stays open until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
	printf("alrerio_ffp: %s\n", argc > 1 ? argv[1] : "");
	fflush(stdout);
	pause();
	return 0;
}
