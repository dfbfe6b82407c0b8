/* Stand-in for the card reader's CommonInterface.dll, built as libCommonInterface.so for Mono:
   only the calls the program makes (OpenDevice, CloseDevice, SdtSamGetIdStr, SdtReadCard).
   The reader is the folder named by the environment variable CARD_READER: the folder there is
   the reader plugged in, its file "samid" holds the SAM id, its file "card" the record of the
   card on the reader (one line, fields split by ':'); no "card" file, no card. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static int opened;

static int plugged_in(void)
{
    struct stat st;
    const char *dir = getenv("CARD_READER");
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Copies the first line of the reader's file into buf: 0 when read, nonzero when not. */
static int read_line(const char *name, char *buf)
{
    char path[4096];
    char *line = NULL;
    size_t cap = 0;
    ssize_t n;
    FILE *f;
    if (!opened || !plugged_in()) return -1;
    snprintf(path, sizeof path, "%s/%s", getenv("CARD_READER"), name);
    if (!(f = fopen(path, "r"))) return -2;
    n = getline(&line, &cap, f);
    fclose(f);
    if (n < 0) { free(line); return -2; }
    line[strcspn(line, "\r\n")] = '\0';
    strcpy(buf, line);
    free(line);
    return 0;
}

int OpenDevice(const char *portType, const char *portPara, const char *extendPara)
{
    opened = plugged_in();
    return opened ? 1 : -1;
}

int CloseDevice(void)
{
    opened = 0;
    return 0;
}

int SdtSamGetIdStr(char *samIdStr)
{
    return read_line("samid", samIdStr);
}

int SdtReadCard(unsigned char cardType, unsigned char infoEncoding, char *idCardInfo, int timeOutMs)
{
    return read_line("card", idCardInfo);
}
