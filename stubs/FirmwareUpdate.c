/*
 * Stand-in for FirmwareUpdate.dll, the native bootloader flasher that talks to the device in its
 * HID mode: there is no such device here. It reads the TI-TXT file it is given (@ADDR lines, lines
 * of hex bytes, q), reports progress through notify after each section, then 100 with the number
 * of data bytes it took; -1 with a message when the file can't be read or holds no data, and for
 * each section that holds a token that isn't a hex byte.
 * Built with gcc -shared -fPIC to libFirmwareUpdate.so, where Mono's DllImport finds it.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>

typedef void (*notify_t)(int percentage, const char *status);

static int is_hex_byte(const char *token)
{
    return strlen(token) == 2 && isxdigit((unsigned char)token[0]) && isxdigit((unsigned char)token[1]);
}

void UpdateFirmware(const char *filename, notify_t notify)
{
    char line[1024];
    char status[128];
    long sections = 0, section = 0, bytes = 0;
    int bad = 0;
    FILE *file = fopen(filename, "r");

    if (file == NULL)
    {
        notify(-1, "Unable to read the firmware file");
        return;
    }

    while (fgets(line, sizeof line, file))
        if (line[0] == '@')
            sections++;
    rewind(file);

    while (fgets(line, sizeof line, file))
    {
        if (line[0] == 'q')
            break;
        if (line[0] == '@')
        {
            if (section > 0)
            {
                snprintf(status, sizeof status, "Section %ld of %ld written", section, sections);
                notify((int)(section * 99 / sections), status);
            }
            section++;
            bad = 0;
            continue;
        }
        for (char *token = strtok(line, " \t\r\n"); token != NULL; token = strtok(NULL, " \t\r\n"))
            if (is_hex_byte(token))
                bytes++;
            else if (!bad)
            {
                bad = 1;
                snprintf(status, sizeof status, "Section %ld holds a bad byte", section);
                notify(-1, status);
            }
    }
    fclose(file);

    if (bytes == 0)
    {
        notify(-1, "The firmware file holds no data");
        return;
    }
    snprintf(status, sizeof status, "%ld bytes written", bytes);
    notify(100, status);
}
