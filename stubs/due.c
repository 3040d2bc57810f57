/* Stand-in for the program's USB programmer board (an Arduino Due): `due PATH UID` makes a
   pseudo-terminal, links it at PATH (e.g. COM3) and answers the board's 272-byte frames:
   'i' (board id and hardware UID), 'L' (load a 256-byte firmware page) and 'G' (run the
   loaded firmware when byte 16 matches the low byte of the sum of the bytes it received). */
#define _DEFAULT_SOURCE
#define _XOPEN_SOURCE 600
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define FRAME 272
#define BOARD_ID 0x285E0A60u  /* SAM3X8E chip id */

static void be32(uint8_t *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }

int main(int argc, char **argv)
{
    if (argc != 3) {
        fprintf(stderr, "usage: due PATH UID(hex)\n");
        return 2;
    }
    uint32_t uid = strtoul(argv[2], NULL, 16);
    int master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) {
        perror("pty");
        return 1;
    }
    /* Held open so the pty stays up between the program's opens; raw so no byte is changed. */
    int slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    struct termios t;
    tcgetattr(slave, &t);
    cfmakeraw(&t);
    tcsetattr(slave, TCSANOW, &t);
    unlink(argv[1]);
    if (symlink(ptsname(master), argv[1])) {
        perror("symlink");
        return 1;
    }
    uint8_t in[FRAME], out[FRAME], sum = 0;
    int app_running = 0, pages = 0;
    for (;;) {
        size_t got = 0;
        while (got < FRAME) {
            ssize_t n = read(master, in + got, FRAME - got);
            if (n <= 0)
                return 0;
            got += n;
        }
        memset(out, 0, FRAME);
        switch (in[0]) {
        case 'i':
            out[0] = 'i';
            be32(out + 28, BOARD_ID);
            be32(out + 35, uid);
            if (app_running) {
                out[64] = 'U';
                out[66] = 'C';
            }
            break;
        case 'L':
            if (in[3] == 0 && in[4] == 0 && in[5] == 0 && in[6] == 0)
                sum = 0, pages = 0;
            pages++;
            for (int i = 12; i < 268; i++)
                sum += in[i];
            out[0] = 'R';
            out[16] = sum;
            break;
        case 'G':
            app_running = pages > 0 && in[16] == sum;
            out[0] = app_running ? 'G' : 'E';
            break;
        default:
            out[0] = '?';
        }
        if (write(master, out, FRAME) != FRAME)
            return 1;
    }
}
