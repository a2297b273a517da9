/*
 * Stand-in for the board's native driver AIOUSB.dll, built by src/ConsoleApplication1.csproj
 * where the OS is not Windows. It simulates the boards in memory for the entry points that
 * src/AIOUSB.cs imports; no hardware is touched.
 *
 * Settings (environment):
 *   AIOUSB_SERIALS   decimal serial numbers, one board each at indices 0, 1, ... (default: one
 *                    board with serial number 1)
 *   AIOUSB_ADC_INPUT text file of whitespace-separated integers, the analog input as 16-bit
 *                    samples, repeated when they run out (default: a ramp 0, 1, 2, ...)
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define MAX_BOARDS 32
#define EEPROM_SIZE 256

typedef void (*ADCallback)(void *buf, uint32_t bytes, uint32_t flags, uint32_t context);

typedef struct {
    uint64_t serial;
    uint8_t eeprom[EEPROM_SIZE];
    uint8_t dio[4];
    double hz;                  /* counter 0 frequency: one ADC sample per tick */
    uint64_t next_sample;       /* position in the analog input */
    uint32_t acquire_bytes;
    double acquire_start;
    pthread_t thread;
    volatile int streaming;
    uint32_t buf_samples;
    uint32_t context;
    ADCallback callback;
} Board;

static Board boards[MAX_BOARDS];
static uint32_t board_count;
static int16_t *input;
static size_t input_count;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void load(void) {
    const char *serials = getenv("AIOUSB_SERIALS");
    if (serials == NULL) {
        boards[board_count++].serial = 1;
    }
    else {
        char *end;
        while (board_count < MAX_BOARDS) {
            serials += strspn(serials, " ,\t");
            uint64_t serial = strtoull(serials, &end, 10);
            if (end == serials) {
                break;
            }
            boards[board_count++].serial = serial;
            serials = end;
        }
    }
    const char *path = getenv("AIOUSB_ADC_INPUT");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (file != NULL) {
        long value;
        size_t capacity = 0;
        while (fscanf(file, "%ld", &value) == 1) {
            if (input_count == capacity) {
                capacity = capacity ? 2 * capacity : 1024;
                input = realloc(input, capacity * sizeof *input);
            }
            input[input_count++] = (int16_t)value;
        }
        fclose(file);
    }
}

static Board *board(uint32_t index) {
    pthread_once(&once, load);
    return index < board_count ? &boards[index] : NULL;
}

#define BOARD(b, index) Board *b = board(index); if (b == NULL) return ERROR_DEVICE_NOT_CONNECTED

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Takes the next samples of the board's analog input. The caller holds the lock. */
static void take_samples(Board *b, int16_t *out, uint32_t count) {
    for (uint32_t i = 0; i < count; i++, b->next_sample++) {
        out[i] = input_count ? input[b->next_sample % input_count] : (int16_t)b->next_sample;
    }
}

uint32_t GetDevices(void) {
    board(0);
    return board_count == MAX_BOARDS ? 0xFFFFFFFFu : (1u << board_count) - 1;
}

uint32_t AIOUSB_CloseDevice(uint32_t index) {
    BOARD(b, index);
    return 0;
}

uint32_t ClearDevices(void) {
    return 0;
}

uint32_t GetDeviceUniqueStr(uint32_t index, uint32_t *size, char *str) {
    BOARD(b, index);
    snprintf(str, *size, "SIM-%016llX", (unsigned long long)b->serial);
    *size = strlen(str);
    return 0;
}

uint32_t QueryDeviceInfo(uint32_t index, uint32_t *pid, uint32_t *name_size, char *name,
                         uint32_t *dio_bytes, uint32_t *counters) {
    BOARD(b, index);
    *pid = 0xFFFF;
    snprintf(name, *name_size, "%s", "Simulated ADC board");
    *name_size = strlen(name);
    *dio_bytes = 4;
    *counters = 1;
    return 0;
}

uint32_t GetDeviceSerialNumber(uint32_t index, uint64_t *serial) {
    BOARD(b, index);
    *serial = b->serial;
    return 0;
}

uint32_t CustomEEPROMRead(uint32_t index, uint32_t start, uint32_t *size, uint8_t *data) {
    BOARD(b, index);
    if (start > EEPROM_SIZE || *size > EEPROM_SIZE - start) {
        return ERROR_INVALID_PARAMETER;
    }
    memcpy(data, b->eeprom + start, *size);
    return 0;
}

uint32_t CustomEEPROMWrite(uint32_t index, uint32_t start, uint32_t size, const uint8_t *data) {
    BOARD(b, index);
    if (start > EEPROM_SIZE || size > EEPROM_SIZE - start) {
        return ERROR_INVALID_PARAMETER;
    }
    memcpy(b->eeprom + start, data, size);
    return 0;
}

uint32_t DIO_Configure(uint32_t index, uint8_t tristate, const uint32_t *out_mask, const uint8_t *data) {
    BOARD(b, index);
    pthread_mutex_lock(&lock);
    memcpy(b->dio, data, 4);
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t DIO_WriteAll(uint32_t index, const uint8_t *data) {
    return DIO_Configure(index, 0, NULL, data);
}

uint32_t DIO_Write8(uint32_t index, uint32_t byte_index, uint8_t data) {
    BOARD(b, index);
    if (byte_index > 3) {
        return ERROR_INVALID_PARAMETER;
    }
    pthread_mutex_lock(&lock);
    b->dio[byte_index] = data;
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t DIO_Write1(uint32_t index, uint32_t bit_index, uint8_t data) {
    BOARD(b, index);
    if (bit_index > 31) {
        return ERROR_INVALID_PARAMETER;
    }
    pthread_mutex_lock(&lock);
    uint8_t mask = 1 << (bit_index % 8);
    b->dio[bit_index / 8] = data ? b->dio[bit_index / 8] | mask : b->dio[bit_index / 8] & ~mask;
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t DIO_ReadAll(uint32_t index, uint8_t *data) {
    BOARD(b, index);
    pthread_mutex_lock(&lock);
    memcpy(data, b->dio, 4);
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t DIO_Read8(uint32_t index, uint32_t byte_index, uint8_t *data) {
    BOARD(b, index);
    if (byte_index > 3) {
        return ERROR_INVALID_PARAMETER;
    }
    pthread_mutex_lock(&lock);
    *data = b->dio[byte_index];
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t DIO_Read1(uint32_t index, uint32_t bit_index, uint8_t *data) {
    BOARD(b, index);
    if (bit_index > 31) {
        return ERROR_INVALID_PARAMETER;
    }
    pthread_mutex_lock(&lock);
    *data = (b->dio[bit_index / 8] >> (bit_index % 8)) & 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t CTR_StartOutputFreq(uint32_t index, uint32_t block, const double *hz) {
    BOARD(b, index);
    if (block != 0) {
        return ERROR_INVALID_PARAMETER;
    }
    pthread_mutex_lock(&lock);
    b->hz = *hz > 0 ? *hz : 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t ADC_SetConfig(uint32_t index, const uint8_t *config, const uint32_t *config_size) {
    BOARD(b, index);
    return 0;
}

uint32_t ADC_SetCal(uint32_t index, const char *cal_file_name) {
    BOARD(b, index);
    return 0;
}

uint32_t ADC_BulkAcquire(uint32_t index, uint32_t bytes, int16_t *buf) {
    BOARD(b, index);
    pthread_mutex_lock(&lock);
    take_samples(b, buf, bytes / 2);
    b->acquire_bytes = bytes;
    b->acquire_start = now();
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t ADC_BulkPoll(uint32_t index, uint32_t *bytes_left) {
    BOARD(b, index);
    pthread_mutex_lock(&lock);
    double taken = (now() - b->acquire_start) * b->hz;
    *bytes_left = taken >= b->acquire_bytes / 2 ? 0 : b->acquire_bytes - 2 * (uint32_t)taken;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Hands the callback one buffer each time counter 0 has ticked buf_samples times. */
static void *stream(void *arg) {
    Board *b = arg;
    int16_t *buf = malloc(b->buf_samples * sizeof *buf);
    double ticks = 0, last = now();
    while (b->streaming) {
        usleep(1000);
        double t = now();
        pthread_mutex_lock(&lock);
        ticks += (t - last) * b->hz;
        int ready = ticks >= b->buf_samples;
        if (ready) {
            ticks -= b->buf_samples;
            take_samples(b, buf, b->buf_samples);
        }
        pthread_mutex_unlock(&lock);
        last = t;
        if (ready && b->streaming) {
            b->callback(buf, 2 * b->buf_samples, 0, b->context);
        }
    }
    free(buf);
    return NULL;
}

uint32_t ADC_BulkContinuousCallbackStart(uint32_t index, uint32_t buf_size, uint32_t base_buf_count,
                                         uint32_t context, ADCallback callback) {
    BOARD(b, index);
    b->buf_samples = buf_size;
    b->context = context;
    b->callback = callback;
    b->streaming = 1;
    pthread_create(&b->thread, NULL, stream, b);
    return 0;
}

uint32_t ADC_BulkContinuousCallbackStartClocked(uint32_t index, uint32_t buf_size, uint32_t base_buf_count,
                                                uint32_t context, ADCallback callback, double *hz) {
    uint32_t code = CTR_StartOutputFreq(index, 0, hz);
    return code ? code : ADC_BulkContinuousCallbackStart(index, buf_size, base_buf_count, context, callback);
}

uint32_t ADC_BulkContinuousEnd(uint32_t index, uint32_t *status) {
    BOARD(b, index);
    if (b->streaming) {
        b->streaming = 0;
        pthread_join(b->thread, NULL);
    }
    *status = 0;
    return 0;
}
