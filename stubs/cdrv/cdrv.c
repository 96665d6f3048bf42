/*
 *  cdrv.c - STAND-IN for the serial-port vendor's driver DLLs cdrvhf32.dll (port, line and modem),
 *           cdrvxf32.dll (file transfer) and CdrvLDlgs.dll (port-settings dialog).
 *
 *  Not the vendor's driver: a plain replacement, written from the declarations in CdrvLib.cs and the
 *  calls in CdrvLibNet.cs, so that QUATENOR.Commdrv runs where the DLLs can't be had. cdrv.targets
 *  builds it as cdrvhf32.dll with the other two names as symbolic links, so all three share one state.
 *  Only the functions CdrvLibNet calls are here.
 *
 *  Each COM port is a line with a loopback plug: what is put on it is read back from it. The modem has
 *  no telephone line behind it, and a file transfer moves each file as its name, size and bytes.
 */
#include <glob.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define PORTS 32
#define WAITSTRINGS 8

enum { OK, SERIAL, OS, PROTOCOL, BUSY, CANCEL, INVPORT, NOPCB, MTASK, ACTIVE, FNAME, KILLED, MEMORY, NOCD };

typedef struct                          /* CdrvLib.FileTransferInfo */
{
	char *FName;
	int CurrentBlock, NumberOfBytes, OffsetBytes, TotalErrorCount, CurrentErrorCount, FileSize;
} FileTransferInfo;

typedef struct
{
	int open, inlen, outlen;
	unsigned char *line;                /* the receive buffer: inlen bytes, count of them used */
	int count;
	int baud, custom[10], timeout;      /* timeout in 55 ms ticks */
	int dtr, rts, carrier, dialog, abort;
	unsigned int context[8], special[5];
	unsigned char wait[WAITSTRINGS][32];
	int waitlen[WAITSTRINGS], waits;
	char number[64], *string[26];
	int value[8], sreg[100], speaker, volume;
	char *filespec;
} Port;

static Port ports[PORTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static const int bauds[12] = { 110, 150, 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

static Port *get(int port)
{
	return port >= 0 && port < PORTS && ports[port].open ? &ports[port] : NULL;
}

static struct timespec deadline(int ticks)
{
	struct timespec t;
	clock_gettime(CLOCK_REALTIME, &t);
	long long ns = t.tv_nsec + ticks * 55000000LL;
	t.tv_sec += ns / 1000000000;
	t.tv_nsec = ns % 1000000000;
	return t;
}

/* With the lock held: waits while cond is false, up to ticks of 55 ms. */
#define WAIT(cond, ticks) \
	for (struct timespec t_ = deadline(ticks); !(cond) && pthread_cond_timedwait(&arrived, &lock, &t_) == 0;)

/* A query or setting of an open port; -1 for a port that isn't open. */
#define QUERY(name, value) int name(int port) { Port *p = get(port); return p ? (value) : -1; }

/* Puts what fits of len bytes on the line and returns how many did. */
static int put(Port *p, int len, const void *buf)
{
	pthread_mutex_lock(&lock);
	int n = len < p->inlen - p->count ? len : p->inlen - p->count;
	memcpy(p->line + p->count, buf, n);
	p->count += n;
	pthread_cond_broadcast(&arrived);
	pthread_mutex_unlock(&lock);
	return n;
}

/* Takes up to len bytes off the line, waiting up to the port's timeout while nothing is there. */
static int take(Port *p, int len, void *buf)
{
	pthread_mutex_lock(&lock);
	WAIT(p->count > 0, p->timeout);
	int n = p->count < len ? p->count : len;
	memcpy(buf, p->line, n);
	memmove(p->line, p->line + n, p->count -= n);
	pthread_mutex_unlock(&lock);
	return n;
}

static int rate(Port *p, int idx)
{
	return idx < 0 || idx > 21 ? 0 : idx < 12 ? bauds[idx] : p->custom[idx - 12];
}

/* ---- port ---- */

int OpenComPort(int com, int inlen, int outlen)
{
	if (com < 1 || com > PORTS || inlen <= 0 || outlen <= 0)
		return -7;
	Port *p = &ports[com - 1];
	if (p->open)
		return -2;
	memset(p, 0, sizeof *p);
	if (!(p->line = malloc(inlen)))
		return -28;
	p->open = 1, p->inlen = inlen, p->outlen = outlen;
	p->baud = 9600, p->timeout = 18, p->dtr = p->rts = 1;
	return com - 1;
}

int CloseComPort(int port)
{
	Port *p = get(port);
	if (!p)
		return -1;
	pthread_mutex_lock(&lock);
	free(p->line);
	free(p->filespec);
	for (int i = 0; i < 26; i++)
		free(p->string[i]);
	memset(p, 0, sizeof *p);
	pthread_mutex_unlock(&lock);
	return 0;
}

int SetCustomBaud(int port, int idx, int baud)
{
	Port *p = get(port);
	if (!p || idx < 12 || idx > 21 || baud <= 0)
		return -9;
	p->custom[idx - 12] = baud;
	return 0;
}

int SetPortCharacteristics(int port, unsigned baud, short parity, unsigned short length, unsigned short stopbit,
		unsigned short protocol)
{
	Port *p = get(port);
	if (!p)
		return -1;
	if (!rate(p, baud))
		return -9;
	if (parity < 0 || parity > 4)
		return -10;
	if (length > 3)
		return -11;
	if (stopbit > 1)
		return -12;
	if (protocol > 15)
		return -13;
	p->baud = rate(p, baud);
	return 0;
}

int SetBaud(int port, int idx)
{
	Port *p = get(port);
	if (!p || !rate(p, idx))
		return -9;
	p->baud = rate(p, idx);
	return 0;
}

int SetTimeout(int port, int ticks)
{
	Port *p = get(port);
	return p && ticks >= 0 ? (p->timeout = ticks, 0) : -1;
}

QUERY(GetTimeout, p->timeout)
QUERY(DtrOn, (p->dtr = 1, 0))
QUERY(DtrOff, (p->dtr = 0, 0))
QUERY(RtsOn, (p->rts = 1, 0))
QUERY(RtsOff, (p->rts = 0, 0))
QUERY(IsDsr, p->dtr)                    /* the loopback plug ties DSR to DTR and CTS to RTS */
QUERY(IsCts, p->rts)
QUERY(IsCarrierDetect, p->carrier)
QUERY(IsRing, 0)
QUERY(IsBreak, 0)
QUERY(IsFramingError, 0)
QUERY(IsInputOverrun, 0)
QUERY(IsOverrunError, 0)
QUERY(IsParityError, 0)
QUERY(BytesInReceiveBuffer, p->count)
QUERY(SpaceInReceiveBuffer, p->inlen - p->count)
QUERY(ReceiveBufferSize, p->inlen)
QUERY(IsReceiveBufferEmpty, p->count == 0)
QUERY(BytesInTransmitBuffer, 0)         /* what is put goes straight round the plug */
QUERY(SpaceInTransmitBuffer, p->outlen)
QUERY(TransmitBufferSize, p->outlen)
QUERY(IsTransmitBufferEmpty, 1)
QUERY(IsAllDataOut, 1)
QUERY(FlushTransmitBuffer, 0)

int FlushReceiveBuffer(int port)
{
	Port *p = get(port);
	if (!p)
		return -1;
	pthread_mutex_lock(&lock);
	p->count = 0;
	pthread_mutex_unlock(&lock);
	return 0;
}

/* ---- data ---- */

int PutByte(int port, unsigned char ch)
{
	Port *p = get(port);
	return p && put(p, 1, &ch) == 1 ? 0 : -1;
}

int PutPacket(int port, int len, const unsigned char *pkt)
{
	Port *p = get(port);
	return p ? put(p, len, pkt) : -1;
}

/* 0 when the whole string went out, else the count that did. */
int PutString(int port, const char *str)
{
	Port *p = get(port);
	int len = strlen(str), n = p ? put(p, len, str) : 0;
	return n == len ? 0 : n ? n : -1;
}

int GetByte(int port)
{
	Port *p = get(port);
	unsigned char ch;
	return p && take(p, 1, &ch) ? ch : -1;
}

int GetPacket(int port, int len, unsigned char *pkt)
{
	Port *p = get(port);
	return p ? take(p, len, pkt) : -1;
}

int GetString(int port, int len, char *str)
{
	Port *p = get(port);
	int n = p && len > 0 ? take(p, len - 1, str) : 0;
	if (len > 0)
		str[n] = 0;
	return n;
}

int WaitForDataSetString(int port, const unsigned char *str, int len)
{
	Port *p = get(port);
	if (!p || p->waits == WAITSTRINGS || len <= 0 || len > 32)
		return -1;
	memcpy(p->wait[p->waits], str, len);
	p->waitlen[p->waits] = len;
	return p->waits++;
}

QUERY(WaitForDataClearStrings, (p->waits = 0))

/* The wait string that ends first in the received data, and where it ends; -1 when none is there. */
static int match(Port *p, int *end)
{
	int found = -1;
	for (int i = 0; i < p->waits; i++)
		for (int e = p->waitlen[i]; e <= p->count && (found < 0 || e < *end); e++)
			if (!memcmp(p->line + e - p->waitlen[i], p->wait[i], p->waitlen[i]))
			{
				found = i, *end = e;
				break;
			}
	return found;
}

static int wait_for_data(int port, int ticks, int keep)
{
	Port *p = get(port);
	int found = -1, end;
	if (!p)
		return -1;
	pthread_mutex_lock(&lock);
	WAIT((found = match(p, &end)) >= 0, ticks);
	if (found >= 0 && !keep)
		memmove(p->line, p->line + end, p->count -= end);
	pthread_mutex_unlock(&lock);
	return found;
}

int WaitForData(int port, int ticks) { return wait_for_data(port, ticks, 0); }
int WaitForDataPeek(int port, int ticks) { return wait_for_data(port, ticks, 1); }

/* ---- context, behaviour, CRC, dialog ---- */

int CdrvSetContext(int port, int idx, unsigned int value)
{
	Port *p = get(port);
	return p && idx >= 0 && idx < 8 ? (p->context[idx] = value, 0) : -1;
}

unsigned int CdrvGetContext(int port, int idx)
{
	Port *p = get(port);
	return p && idx >= 0 && idx < 8 ? p->context[idx] : 0;
}

int SetSpecialBehavior(int port, int cmd, unsigned int val1, unsigned int val2)
{
	Port *p = get(port);
	return p && cmd >= 1 && cmd <= 4 ? (p->special[cmd] = val1, 0) : -1;
}

unsigned short CdrvCrc16(int count, const unsigned char *buf)   /* CRC-16/XMODEM */
{
	unsigned short crc = 0;
	while (count-- > 0)
	{
		crc ^= *buf++ << 8;
		for (int i = 0; i < 8; i++)
			crc = crc & 0x8000 ? crc << 1 ^ 0x1021 : crc << 1;
	}
	return crc;
}

unsigned int CdrvCrc32(int count, const unsigned char *buf)     /* IEEE CRC-32 */
{
	unsigned int crc = 0xFFFFFFFF;
	while (count-- > 0)
	{
		crc ^= *buf++;
		for (int i = 0; i < 8; i++)
			crc = crc & 1 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
	}
	return ~crc;
}

/* The dialog accepts the values it is shown, as if OK was pressed. */
int CdrvLInitDialog(int *com, int *baud, int *parity, int *length, int *stopbit, int *protocol)
{
	return 1;
}

/* ---- modem: no telephone line, so no call rings and a dialled number always connects ---- */

int Dial(int port, int mode, const char *telephone)
{
	Port *p = get(port);
	if (!p || mode < 0 || mode > 1 || !telephone)
		return -1;
	snprintf(p->number, sizeof p->number, "%s", telephone);
	return 0;
}

QUERY(ModemConnect, p->number[0] ? (p->carrier = 1, 0) : -3)
QUERY(ModemHangup, (p->carrier = 0))
QUERY(ModemGetConnectSpeed, p->carrier ? p->baud : 0)
QUERY(ModemConnectSpeed, p->carrier ? p->baud : 0)
QUERY(ModemInit, 0)
QUERY(ModemCommandState, 0)
QUERY(ModemOnline, 0)
QUERY(ModemOffHook, 0)
QUERY(ModemForceAnswer, 0)

int ModemAnswerMode(int port, int count) { return get(port) ? 0 : -1; }
int ModemSendCommand(int port, const char *cmd) { return get(port) ? 0 : -1; }

int ModemWaitForRing(int port, int count, int ticks)
{
	if (get(port))
	{
		pthread_mutex_lock(&lock);
		WAIT(0, ticks);
		pthread_mutex_unlock(&lock);
	}
	return -1;
}

/* Waits count rings of the stored ring interval (ModemValueCode.RingIntervalTime). */
int ModemWaitForConnect(int port, int count, int mode)
{
	Port *p = get(port);
	return ModemWaitForRing(port, 0, p ? count * p->value[7] : 0);
}

int ModemModifyString(int port, int code, const char *str)
{
	Port *p = get(port);
	if (!p || code < 0 || code > 25 || !str)
		return -1;
	free(p->string[code]);
	p->string[code] = strdup(str);
	return 0;
}

char *ModemGetString(int port, int code)        /* the driver's own string: the caller copies it */
{
	Port *p = get(port);
	return p && code >= 0 && code <= 25 ? (p->string[code] ? p->string[code] : "") : NULL;
}

int ModemModifyValue(int port, int code, int value)
{
	Port *p = get(port);
	return p && code >= 0 && code < 8 ? (p->value[code] = value, 0) : -1;
}

int ModemGetValue(int port, int code)
{
	Port *p = get(port);
	return p && code >= 0 && code < 8 ? p->value[code] : -1;
}

int ModemSetSRegister(int port, int reg, int value)
{
	Port *p = get(port);
	return p && reg >= 0 && reg < 100 ? (p->sreg[reg] = value, 0) : -1;
}

int ModemGetSRegister(int port, int reg)
{
	Port *p = get(port);
	return p && reg >= 0 && reg < 100 ? p->sreg[reg] : -1;
}

int ModemSpeaker(int port, int on)
{
	Port *p = get(port);
	return p && on >= 0 && on <= 1 ? (p->speaker = on, 0) : -1;
}

int ModemVolume(int port, int level)
{
	Port *p = get(port);
	return p && level >= 0 && level <= 2 ? (p->volume = level, 0) : -1;
}

/* ---- file transfer: each file goes on the line as its name, a NUL, its size (int) and its bytes ---- */

int FileTransferDialog(int port, int mode)
{
	Port *p = get(port);
	return p ? (p->dialog = mode, 0) : -1;
}

void CdrvAbort(int port) { Port *p = get(port); if (p) p->abort = 1; }
void CdrvClearAbort(int port) { Port *p = get(port); if (p) p->abort = 0; }

int CdrvXferSetFileSpec(int port, const char *fspec)
{
	Port *p = get(port);
	char *old = p ? p->filespec : NULL;
	if (!p || !fspec || !(p->filespec = malloc((old ? strlen(old) + 1 : 0) + strlen(fspec) + 1)))
		return -1;
	sprintf(p->filespec, "%s%s%s", old ? old : "", old ? " " : "", fspec);
	free(old);
	return 0;
}

int CdrvXferClearFileSpec(int port)
{
	Port *p = get(port);
	if (!p)
		return -1;
	free(p->filespec);
	p->filespec = NULL;
	return 0;
}

static void moved(FileTransferInfo *info, const char *name, int size, int block)
{
	free(info->FName);
	info->FName = strdup(name);
	info->NumberOfBytes += size;
	info->FileSize = size;
	info->CurrentBlock = (size + block - 1) / block;
}

static int send_file(Port *p, const char *path, int block, FileTransferInfo *info)
{
	const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
	int namelen = strlen(name) + 1, status = OK;
	struct stat st;
	FILE *f;
	if (stat(path, &st) || !S_ISREG(st.st_mode) || !(f = fopen(path, "rb")))
		return FNAME;
	int size = st.st_size;
	pthread_mutex_lock(&lock);
	if (namelen + 4 + size > p->inlen - p->count)
		status = SERIAL;
	else
	{
		unsigned char *at = p->line + p->count;
		memcpy(at, name, namelen);
		memcpy(at + namelen, &size, 4);
		if (fread(at + namelen + 4, 1, size, f) != (size_t)size)
			status = OS;
		else
		{
			p->count += namelen + 4 + size;
			moved(info, name, size, block);
			pthread_cond_broadcast(&arrived);
		}
	}
	pthread_mutex_unlock(&lock);
	fclose(f);
	return status;
}

/* Sends the spec's names and those set by CdrvXferSetFileSpec, space separated, wildcards expanded. */
static int send_files(Port *p, const char *fspec, int block, FileTransferInfo *info)
{
	char *names = malloc(strlen(fspec ? fspec : "") + strlen(p->filespec ? p->filespec : "") + 2), *rest;
	glob_t g = { 0 };
	int flags = GLOB_NOCHECK, status = OK;
	sprintf(names, "%s %s", fspec ? fspec : "", p->filespec ? p->filespec : "");
	for (char *name = strtok_r(names, " ", &rest); name; name = strtok_r(NULL, " ", &rest), flags |= GLOB_APPEND)
		glob(name, flags, NULL, &g);
	for (size_t i = 0; i < g.gl_pathc && !status; i++)
		status = p->abort ? KILLED : send_file(p, g.gl_pathv[i], block, info);
	globfree(&g);
	free(names);
	return status;
}

/* Takes the files off the line into the folder fspec names (the current one when it names none), or to the
   file path it names. */
static int receive_files(Port *p, const char *fspec, int block, FileTransferInfo *info)
{
	const char *to = fspec && *fspec ? fspec : ".";
	struct stat st;
	int folder = !stat(to, &st) && S_ISDIR(st.st_mode), status = OK;
	pthread_mutex_lock(&lock);
	WAIT(p->count > 0, p->timeout);
	if (!p->count)
		status = PROTOCOL;
	while (!status && p->count)
	{
		char *name = (char *)p->line, *end = memchr(name, 0, p->count), path[4096];
		int size = 0, len = p->count + 1;
		if (end && end + 5 <= name + p->count)
			memcpy(&size, end + 1, 4), len = end + 5 - name + size;
		if (len > p->count)
			status = PROTOCOL;
		else if (p->abort)
			status = KILLED;
		else
		{
			snprintf(path, sizeof path, folder ? "%s/%s" : "%s", to, name);
			FILE *f = fopen(path, "wb");
			if (!f)
				status = FNAME;
			else
			{
				fwrite(end + 5, 1, size, f);
				fclose(f);
				moved(info, name, size, block);
			}
			memmove(p->line, p->line + len, p->count -= len);
		}
	}
	pthread_mutex_unlock(&lock);
	return status;
}

static int transfer(int port, int dir, int prot, const char *fspec, FileTransferInfo *info)
{
	Port *p = get(port);
	int block = prot == 0 || prot == 7 ? 128 : 1024;    /* Xmodem and XmodemCRC move 128-byte blocks */
	return !p ? INVPORT : dir == 0 ? send_files(p, fspec, block, info) : receive_files(p, fspec, block, info);
}

int cdrvxfer_files(int port, int dir, int prot, const char *fspec, int fnc)
{
	FileTransferInfo info = { 0 };
	int status = transfer(port, dir, prot, fspec, &info);
	free(info.FName);
	return status;
}

/* Init and Cleanup have nothing to set up here; Transfer moves the files and fills info. */
int XferFiles(int cmd, int port, int dir, int prot, const char *fspec, FileTransferInfo *info)
{
	memset(info, 0, sizeof *info);
	return cmd == 1 ? transfer(port, dir, prot, fspec, info) : get(port) ? OK : INVPORT;
}
