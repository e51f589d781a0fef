/*
 * Stand-in for DllTechnoCaller.dll, the native driver of the Manshour Simin caller ID / POS box, not the
 * vendor's driver: it exports only what MT (ManshourPOS.cs) DllImports, with C signatures matching that
 * marshalling (ref short -> short*, byte[] and string -> char*). It keeps a queue of events: GetNewAnswer
 * pops the next event's code (0 when none) and the following Get... call hands out that event's data.
 * Test calls: StubQueueLineEvent, StubGetLed, StubSetDeclineCode.
 */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define QUEUE_SIZE 256
#define TEXT_SIZE 64
#define LED_COUNT 16

typedef struct
{
    short code;
    short device;
    short line;
    short value;
    char number[TEXT_SIZE];
    char port[TEXT_SIZE];
    char responseCode[TEXT_SIZE];
    char serial[TEXT_SIZE];
    char amount[TEXT_SIZE];
    char cardNumber[TEXT_SIZE];
    char traceNumber[TEXT_SIZE];
    char refNumber[TEXT_SIZE];
} Event;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Event queue[QUEUE_SIZE];
static int head;
static int count;
static Event current;
static int leds[LED_COUNT] = { [0 ... LED_COUNT - 1] = -1 };
static char declineCode[TEXT_SIZE];
static short serialNumber = 1;
static long saleCount;

static void SetText(char *to, const char *from)
{
    snprintf(to, TEXT_SIZE, "%s", from ? from : "");
}

static void CopyOut(char *to, const char *from)
{
    if (to)
    {
        strcpy(to, from);
    }
}

static void SetShort(short *to, short value)
{
    if (to)
    {
        *to = value;
    }
}

static void Push(const Event *event)
{
    pthread_mutex_lock(&lock);
    if (count < QUEUE_SIZE)
    {
        queue[(head + count) % QUEUE_SIZE] = *event;
        count++;
    }
    pthread_mutex_unlock(&lock);
}

/* Hands out the current event's device and line (and value) under the lock. */
static void GetLineData(short *deviceIndex, short *lineIndex, short *value)
{
    pthread_mutex_lock(&lock);
    SetShort(deviceIndex, current.device);
    SetShort(lineIndex, current.line);
    SetShort(value, current.value);
    pthread_mutex_unlock(&lock);
}

void ChangeProtocolString(int *data)
{
}

void SetLed(int deviceIndex, int ledIndex, int typeOfLedLong)
{
    pthread_mutex_lock(&lock);
    if (ledIndex >= 0 && ledIndex < LED_COUNT)
    {
        leds[ledIndex] = typeOfLedLong;
    }
    pthread_mutex_unlock(&lock);
}

int SendNumberToPosDevice(int deviceIndex, int portPos, int typeOfPosDevice,
    const char *storeName, const char *titleDate, const char *titleFactNo, const char *titleCustomer,
    const char *valueDate, const char *valueFactNo, const char *valueCustomer, const char *amount, int baudRate)
{
    Event event;
    char text[TEXT_SIZE];

    memset(&event, 0, sizeof(event));
    event.code = 21;
    event.device = 1;
    snprintf(text, sizeof(text), "%d", portPos);
    SetText(event.port, text);
    SetText(event.serial, "00000001");
    SetText(event.amount, amount);

    pthread_mutex_lock(&lock);
    saleCount++;
    if (declineCode[0] != '\0')
    {
        SetText(event.responseCode, declineCode);
    }
    else
    {
        SetText(event.responseCode, "0");
        snprintf(event.cardNumber, TEXT_SIZE, "603799******%04ld", 1000 + saleCount % 9000);
        snprintf(event.traceNumber, TEXT_SIZE, "%06ld", saleCount % 1000000);
        snprintf(event.refNumber, TEXT_SIZE, "%06ld%06ld", (long)time(NULL) % 1000000, saleCount % 1000000);
    }
    pthread_mutex_unlock(&lock);

    Push(&event);
    return 1;
}

short GetNewAnswer(char *data)
{
    short code = 0;

    pthread_mutex_lock(&lock);
    if (count > 0)
    {
        current = queue[head];
        head = (head + 1) % QUEUE_SIZE;
        count--;
        code = current.code;
    }
    pthread_mutex_unlock(&lock);
    return code;
}

void GetAnswer(short *deviceIndex, short *lineIndex)
{
    GetLineData(deviceIndex, lineIndex, NULL);
}

void GetCallerID(short *deviceIndex, short *lineIndex, char *callerIDNumber)
{
    pthread_mutex_lock(&lock);
    SetShort(deviceIndex, current.device);
    SetShort(lineIndex, current.line);
    CopyOut(callerIDNumber, current.number);
    pthread_mutex_unlock(&lock);
}

void GetHockOn(short *deviceIndex, short *lineIndex, short *timeSec1)
{
    GetLineData(deviceIndex, lineIndex, timeSec1);
}

void GetMissedCall(short *deviceIndex, short *lineIndex, short *ring)
{
    GetLineData(deviceIndex, lineIndex, ring);
}

void GetHockOff(short *deviceIndex, short *lineIndex)
{
    GetLineData(deviceIndex, lineIndex, NULL);
}

void GetDialNumber(short *deviceIndex, short *lineIndex, short *dial)
{
    GetLineData(deviceIndex, lineIndex, dial);
}

void GetRing(short *deviceIndex, short *lineIndex, short *ring)
{
    GetLineData(deviceIndex, lineIndex, ring);
}

void GetLineDisconnect(short *deviceIndex, short *lineIndex)
{
    GetLineData(deviceIndex, lineIndex, NULL);
}

void GetDeviceConnect(short *deviceIndex, short *serialDevice, short *lineCountOfDevice)
{
    pthread_mutex_lock(&lock);
    SetShort(deviceIndex, current.device);
    SetShort(serialDevice, serialNumber);
    SetShort(lineCountOfDevice, current.value);
    pthread_mutex_unlock(&lock);
}

void GetOffline(short *deviceIndex, char *typeOfCallerId, char *callerIDNumber)
{
    pthread_mutex_lock(&lock);
    SetShort(deviceIndex, current.device);
    CopyOut(typeOfCallerId, "");
    CopyOut(callerIDNumber, current.number);
    pthread_mutex_unlock(&lock);
}

void GetDeviceDisConnect(short *deviceIndex)
{
    GetLineData(deviceIndex, NULL, NULL);
}

void GetTransactionPOS(char *port, char *posResponseCode, char *posSn, char *posAmount,
    char *posCardNumber, char *posTraceNumber, char *posRefNumber)
{
    pthread_mutex_lock(&lock);
    CopyOut(port, current.port);
    CopyOut(posResponseCode, current.responseCode);
    CopyOut(posSn, current.serial);
    CopyOut(posAmount, current.amount);
    CopyOut(posCardNumber, current.cardNumber);
    CopyOut(posTraceNumber, current.traceNumber);
    CopyOut(posRefNumber, current.refNumber);
    pthread_mutex_unlock(&lock);
}

void GetListDevice(void)
{
    Event event;

    memset(&event, 0, sizeof(event));
    event.code = 9;
    event.device = 1;
    event.value = 2;
    Push(&event);
}

void ChangeCustomSerialNumber(short deviceIndex, short serial)
{
    pthread_mutex_lock(&lock);
    serialNumber = serial;
    pthread_mutex_unlock(&lock);
}

/* Test call: queues a line event of device 1 as the box sends it: answer(1), number(2), hook on(3, value =
   seconds), hook off(4), digit(5, value = digit), ring(6, value = rings), line disconnect(7),
   missed call(8, value = rings), device connect(9, value = line count), device disconnect(10), offline(164). */
void StubQueueLineEvent(int code, int line, int value, const char *number)
{
    Event event;

    memset(&event, 0, sizeof(event));
    event.code = (short)code;
    event.device = 1;
    event.line = (short)line;
    event.value = (short)value;
    SetText(event.number, number);
    Push(&event);
}

/* Test call: the last state SetLed gave the LED (-1 when never set). */
int StubGetLed(int ledIndex)
{
    int state = -1;

    pthread_mutex_lock(&lock);
    if (ledIndex >= 0 && ledIndex < LED_COUNT)
    {
        state = leds[ledIndex];
    }
    pthread_mutex_unlock(&lock);
    return state;
}

/* Test call: the response code the next sales get (NULL or "" = approve, "0"). */
void StubSetDeclineCode(const char *code)
{
    pthread_mutex_lock(&lock);
    SetText(declineCode, code);
    pthread_mutex_unlock(&lock);
}
