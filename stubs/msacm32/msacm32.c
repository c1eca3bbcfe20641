/*
 * Stand-in for Windows' msacm32.dll (the Audio Compression Manager), so that the P/Invoke calls
 * of src/ACM_Native.cs run on Linux. It exports the 13 functions the program imports and holds
 * one codec driver, GSM 6.10 in its WAV form (tag 49), which converts 16-bit mono PCM to GSM and
 * back at 8000, 11025, 22050 and 44100 Hz. The coding is done by libgsm.
 * The struct layouts follow the callers' (Pack = 1, pointer-sized IntPtr fields).
 */
#include <gsm.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define ACMERR_NOTPOSSIBLE 512
#define ACMERR_UNPREPARED 514

#define SUPPORTF_CODEC 0x00000001
#define SUPPORTF_CONVERTER 0x00000002
#define SUPPORTF_FILTER 0x00000004
#define SUPPORTF_HARDWARE 0x00000008

#define FORMATTAGDETAILSF_FORMATTAG 1
#define FORMATTAGDETAILSF_LARGESTSIZE 2
#define FORMATENUMF_WFORMATTAG 0x00010000
#define FORMATSUGGESTF_WFORMATTAG 0x00010000
#define STREAMSIZEF_SOURCE 0
#define STREAMSIZEF_DESTINATION 1
#define STREAMCONVERTF_START 0x00000010
#define STATUSF_DONE 0x00010000
#define STATUSF_PREPARED 0x00020000

#define TAG_PCM 1
#define TAG_GSM 49
#define PCM_BLOCK 640 /* 320 16-bit samples */
#define GSM_BLOCK 65  /* two GSM frames of 160 samples */

#pragma pack(push, 1)
typedef struct {
    uint32_t cbStruct;
    uint8_t fccType[4], fccComp[4];
    uint16_t wMid, wPid;
    uint32_t vdwACM, vdwDriver, fdwSupport, cFormatTags, cFilterTags;
    void *hicon; /* HICON, pointer-sized */
    char szShortName[32], szLongName[128], szCopyright[80], szLicensing[128], szFeatures[512];
} DRIVERDETAILS;

typedef struct {
    uint32_t cbStruct, dwFormatTagIndex, dwFormatTag, cbFormatSize, fdwSupport, cStandardFormats;
    char szFormatTag[48];
} FORMATTAGDETAILS;

typedef struct {
    uint32_t cbStruct, dwFormatIndex, dwFormatTag, fdwSupport;
    void *pwfx;
    uint32_t cbwfx;
    char szFormat[128];
} FORMATDETAILS;

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
    uint16_t wSamplesPerBlock; /* GSM only */
} WAVEFORMAT;

typedef struct {
    uint32_t cbStruct, fdwStatus;
    void *dwUser;
    uint8_t *pbSrc;
    uint32_t cbSrcLength, cbSrcLengthUsed;
    void *dwSrcUser;
    uint8_t *pbDst;
    uint32_t cbDstLength, cbDstLengthUsed;
    void *dwDstUser;
    uint32_t dwReservedDriver[10];
} STREAMHEADER;
#pragma pack(pop)

typedef int (*DRIVERENUMCB)(void *hadid, void *instance, uint32_t support);
typedef int (*FORMATTAGENUMCB)(void *hadid, FORMATTAGDETAILS *details, void *instance, uint32_t support);
typedef int (*FORMATENUMCB)(void *hadid, FORMATDETAILS *details, void *instance, uint32_t support);

struct tag { uint16_t tag; uint32_t size; const char *name; };
/* PCM formats take the 16 bytes without cbSize; GSM adds cbSize and wSamplesPerBlock. */
static const struct tag tags[] = { { TAG_PCM, 16, "PCM" }, { TAG_GSM, 20, "GSM 6.10" } };
#define TAG_COUNT (sizeof tags / sizeof tags[0])
static const uint32_t rates[] = { 8000, 11025, 22050, 44100 };
#define RATE_COUNT (sizeof rates / sizeof rates[0])

/* The driver table: one global, enabled driver. Its address is its driver id. */
struct driver { uint32_t support; const char *shortName, *longName, *features; };
static const struct driver drivers[] = {
    { SUPPORTF_CODEC, "GSM 6.10", "GSM 6.10 audio codec (libgsm)",
      "Converts 16-bit mono PCM to GSM 6.10 (WAV form) and back" },
};
#define DRIVER_COUNT (sizeof drivers / sizeof drivers[0])

struct stream { int encode; gsm codec; };
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
/* Handle n is streams[n - 1]; closed slots stay NULL and handles are never reused. */
static struct stream **streams;
static size_t stream_count;

static const struct tag *find_tag(uint32_t tag)
{
    for (size_t i = 0; i < TAG_COUNT; i++)
        if (tags[i].tag == tag) return &tags[i];
    return NULL;
}

static const struct tag *largest_tag(void)
{
    const struct tag *largest = tags;
    for (size_t i = 1; i < TAG_COUNT; i++)
        if (tags[i].size > largest->size) largest = &tags[i];
    return largest;
}

static int rate_supported(uint32_t rate)
{
    for (size_t i = 0; i < RATE_COUNT; i++)
        if (rates[i] == rate) return 1;
    return 0;
}

static int is_pcm(const WAVEFORMAT *f)
{
    return f->wFormatTag == TAG_PCM && f->nChannels == 1 && f->wBitsPerSample == 16 && rate_supported(f->nSamplesPerSec);
}

static int is_gsm(const WAVEFORMAT *f)
{
    return f->wFormatTag == TAG_GSM && f->nChannels == 1 && f->nBlockAlign == GSM_BLOCK && rate_supported(f->nSamplesPerSec);
}

static WAVEFORMAT make_format(uint16_t tag, uint32_t rate)
{
    WAVEFORMAT f = { tag, 1, rate, rate * 2, 2, 16, 0, 0 };
    if (tag == TAG_GSM) {
        f.nAvgBytesPerSec = rate * GSM_BLOCK / 320;
        f.nBlockAlign = GSM_BLOCK;
        f.wBitsPerSample = 0;
        f.cbSize = 2;
        f.wSamplesPerBlock = 320;
    }
    return f;
}

static gsm new_codec(void)
{
    int one = 1;
    gsm g = gsm_create();
    if (g) gsm_option(g, GSM_OPT_WAV49, &one);
    return g;
}

/* Called with the lock held. */
static struct stream *find_stream(void *has)
{
    uintptr_t n = (uintptr_t)has;
    return n >= 1 && n <= stream_count ? streams[n - 1] : NULL;
}

int acmMetrics(void *hao, uint32_t metric, int *value)
{
    uint32_t mask;
    switch (metric) {
    case 1: mask = 0; break;                   /* COUNT_DRIVERS */
    case 2: mask = SUPPORTF_CODEC; break;      /* COUNT_CODECS */
    case 3: mask = SUPPORTF_CONVERTER; break;  /* COUNT_CONVERTERS */
    case 4: mask = SUPPORTF_FILTER; break;     /* COUNT_FILTERS */
    case 6: mask = SUPPORTF_HARDWARE; break;   /* COUNT_HARDWARE */
    case 5: case 20: case 21: case 22: case 23: case 24:
        *value = 0; /* no driver is disabled or local */
        return MMSYSERR_NOERROR;
    case 50: /* MAX_SIZE_FORMAT */
        *value = (int)largest_tag()->size;
        return MMSYSERR_NOERROR;
    case 51: /* MAX_SIZE_FILTER: there are no filter tags */
        *value = 0;
        return MMSYSERR_NOERROR;
    case 100: case 101: /* DRIVER_SUPPORT, DRIVER_PRIORITY */
        for (size_t i = 0; i < DRIVER_COUNT; i++)
            if (hao == &drivers[i]) {
                *value = metric == 100 ? (int)drivers[i].support : (int)i + 1;
                return MMSYSERR_NOERROR;
            }
        return MMSYSERR_INVALHANDLE;
    case 30: case 31: /* HARDWARE_WAVE_*: no driver here has a wave device */
        return MMSYSERR_INVALHANDLE;
    default:
        return MMSYSERR_INVALPARAM;
    }
    int count = 0;
    for (size_t i = 0; i < DRIVER_COUNT; i++)
        if (mask == 0 || (drivers[i].support & mask)) count++;
    *value = count;
    return MMSYSERR_NOERROR;
}

int acmDriverEnum(DRIVERENUMCB callback, void *instance, uint32_t flags)
{
    if (!callback) return MMSYSERR_INVALPARAM;
    for (size_t i = 0; i < DRIVER_COUNT; i++)
        if (!callback((void *)&drivers[i], instance, drivers[i].support)) break;
    return MMSYSERR_NOERROR;
}

int acmDriverDetails(void *hadid, DRIVERDETAILS *details, uint32_t flags)
{
    for (size_t i = 0; i < DRIVER_COUNT; i++) {
        if (hadid != &drivers[i]) continue;
        DRIVERDETAILS d = { 0 };
        memcpy(d.fccType, "audc", 4);
        d.vdwACM = d.vdwDriver = 0x01000000;
        d.fdwSupport = drivers[i].support;
        d.cFormatTags = TAG_COUNT;
        snprintf(d.szShortName, sizeof d.szShortName, "%s", drivers[i].shortName);
        snprintf(d.szLongName, sizeof d.szLongName, "%s", drivers[i].longName);
        snprintf(d.szFeatures, sizeof d.szFeatures, "%s", drivers[i].features);
        d.cbStruct = details->cbStruct < sizeof d ? details->cbStruct : sizeof d;
        memcpy(details, &d, d.cbStruct);
        return MMSYSERR_NOERROR;
    }
    return MMSYSERR_INVALHANDLE;
}

static void fill_tag_details(FORMATTAGDETAILS *details, size_t index)
{
    FORMATTAGDETAILS d = { 0 };
    d.dwFormatTagIndex = index;
    d.dwFormatTag = tags[index].tag;
    d.cbFormatSize = tags[index].size;
    d.fdwSupport = drivers[0].support;
    d.cStandardFormats = RATE_COUNT;
    snprintf(d.szFormatTag, sizeof d.szFormatTag, "%s", tags[index].name);
    d.cbStruct = details->cbStruct < sizeof d ? details->cbStruct : sizeof d;
    memcpy(details, &d, d.cbStruct);
}

int acmFormatTagEnum(void *had, FORMATTAGDETAILS *details, FORMATTAGENUMCB callback, void *instance, uint32_t flags)
{
    if (!details || !callback) return MMSYSERR_INVALPARAM;
    for (size_t i = 0; i < TAG_COUNT; i++) {
        fill_tag_details(details, i);
        if (!callback((void *)&drivers[0], details, instance, details->fdwSupport)) break;
    }
    return MMSYSERR_NOERROR;
}

int acmFormatTagDetails(void *had, FORMATTAGDETAILS *details, uint32_t flags)
{
    if (flags != FORMATTAGDETAILSF_FORMATTAG && flags != FORMATTAGDETAILSF_LARGESTSIZE) return MMSYSERR_INVALFLAG;
    /* Each tag has one format size, so the largest size of a tag is the tag itself; tag 0 asks
       for the largest over every tag. */
    const struct tag *t = flags == FORMATTAGDETAILSF_LARGESTSIZE && details->dwFormatTag == 0
        ? largest_tag() : find_tag(details->dwFormatTag);
    if (!t) return ACMERR_NOTPOSSIBLE;
    fill_tag_details(details, t - tags);
    return MMSYSERR_NOERROR;
}

int acmFormatEnum(void *had, FORMATDETAILS *details, FORMATENUMCB callback, void *instance, uint32_t flags)
{
    if (flags != FORMATENUMF_WFORMATTAG) return MMSYSERR_INVALFLAG;
    if (!details || !details->pwfx || !callback) return MMSYSERR_INVALPARAM;
    const struct tag *t = find_tag(((WAVEFORMAT *)details->pwfx)->wFormatTag);
    if (!t) return ACMERR_NOTPOSSIBLE;
    if (details->cbwfx < t->size) return MMSYSERR_INVALPARAM;
    for (size_t i = 0; i < RATE_COUNT; i++) {
        WAVEFORMAT f = make_format(t->tag, rates[i]);
        memcpy(details->pwfx, &f, t->size);
        details->dwFormatIndex = i;
        details->dwFormatTag = t->tag;
        details->fdwSupport = drivers[0].support;
        if (t->tag == TAG_PCM)
            snprintf(details->szFormat, sizeof details->szFormat, "%u Hz, 16 bit, mono", rates[i]);
        else
            snprintf(details->szFormat, sizeof details->szFormat, "%u Hz, mono, %u bytes/s", rates[i], f.nAvgBytesPerSec);
        if (!callback((void *)&drivers[0], details, instance, details->fdwSupport)) break;
    }
    return MMSYSERR_NOERROR;
}

int acmFormatSuggest(void *had, const WAVEFORMAT *src, WAVEFORMAT *dst, uint32_t dstSize, uint32_t flags)
{
    if (flags != FORMATSUGGESTF_WFORMATTAG) return MMSYSERR_INVALFLAG;
    uint16_t tag = dst->wFormatTag;
    if (!((is_pcm(src) && tag == TAG_GSM) || (is_gsm(src) && tag == TAG_PCM))) return ACMERR_NOTPOSSIBLE;
    const struct tag *t = find_tag(tag);
    if (dstSize < t->size) return MMSYSERR_INVALPARAM;
    WAVEFORMAT f = make_format(tag, src->nSamplesPerSec);
    memcpy(dst, &f, t->size);
    return MMSYSERR_NOERROR;
}

int acmStreamOpen(void **phas, void *had, const WAVEFORMAT *src, const WAVEFORMAT *dst, void *filter,
                  void *callback, void *instance, uint32_t flags)
{
    if (src->nSamplesPerSec != dst->nSamplesPerSec) return ACMERR_NOTPOSSIBLE;
    int encode = is_pcm(src) && is_gsm(dst);
    if (!encode && !(is_gsm(src) && is_pcm(dst))) return ACMERR_NOTPOSSIBLE;
    struct stream *s = malloc(sizeof *s);
    if (!s || !(s->codec = new_codec())) {
        free(s);
        return MMSYSERR_NOMEM;
    }
    s->encode = encode;
    pthread_mutex_lock(&lock);
    struct stream **grown = realloc(streams, (stream_count + 1) * sizeof *streams);
    if (grown) {
        streams = grown;
        streams[stream_count++] = s;
        *phas = (void *)(uintptr_t)stream_count;
    }
    pthread_mutex_unlock(&lock);
    if (grown) return MMSYSERR_NOERROR;
    gsm_destroy(s->codec);
    free(s);
    return MMSYSERR_NOMEM;
}

/* Looks up the stream and keeps the lock held when it is found. */
static int lock_stream(void *has, struct stream **s)
{
    pthread_mutex_lock(&lock);
    *s = find_stream(has);
    if (*s) return MMSYSERR_NOERROR;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_INVALHANDLE;
}

int acmStreamClose(void *has, uint32_t flags)
{
    struct stream *s;
    if (lock_stream(has, &s)) return MMSYSERR_INVALHANDLE;
    streams[(uintptr_t)has - 1] = NULL;
    pthread_mutex_unlock(&lock);
    gsm_destroy(s->codec);
    free(s);
    return MMSYSERR_NOERROR;
}

int acmStreamSize(void *has, uint32_t input, uint32_t *output, uint32_t flags)
{
    if (flags != STREAMSIZEF_SOURCE && flags != STREAMSIZEF_DESTINATION) return MMSYSERR_INVALFLAG;
    struct stream *s;
    if (lock_stream(has, &s)) return MMSYSERR_INVALHANDLE;
    /* Encoding reads PCM blocks and writes GSM blocks; asking by destination swaps the two. */
    int pcmToGsm = s->encode == (flags == STREAMSIZEF_SOURCE);
    pthread_mutex_unlock(&lock);
    *output = pcmToGsm ? input / PCM_BLOCK * GSM_BLOCK : input / GSM_BLOCK * PCM_BLOCK;
    return MMSYSERR_NOERROR;
}

int acmStreamPrepareHeader(void *has, STREAMHEADER *header, uint32_t flags)
{
    struct stream *s;
    if (lock_stream(has, &s)) return MMSYSERR_INVALHANDLE;
    header->fdwStatus = STATUSF_PREPARED | STATUSF_DONE;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

int acmStreamUnprepareHeader(void *has, STREAMHEADER *header, uint32_t flags)
{
    struct stream *s;
    if (lock_stream(has, &s)) return MMSYSERR_INVALHANDLE;
    int result = header->fdwStatus & STATUSF_PREPARED ? MMSYSERR_NOERROR : ACMERR_UNPREPARED;
    header->fdwStatus &= ~STATUSF_PREPARED;
    pthread_mutex_unlock(&lock);
    return result;
}

/* Converts the whole blocks that fit both buffers. Called with the lock held. */
static int convert(struct stream *s, STREAMHEADER *header, uint32_t flags)
{
    if (!(header->fdwStatus & STATUSF_PREPARED)) return ACMERR_UNPREPARED;
    if (flags & STREAMCONVERTF_START) {
        gsm fresh = new_codec();
        if (!fresh) return MMSYSERR_NOMEM;
        gsm_destroy(s->codec);
        s->codec = fresh;
    }
    uint32_t srcBlock = s->encode ? PCM_BLOCK : GSM_BLOCK, dstBlock = s->encode ? GSM_BLOCK : PCM_BLOCK;
    uint32_t blocks = header->cbSrcLength / srcBlock;
    if (header->cbDstLength / dstBlock < blocks) blocks = header->cbDstLength / dstBlock;
    gsm_signal samples[320];
    for (uint32_t i = 0; i < blocks; i++) {
        uint8_t *src = header->pbSrc + i * srcBlock, *dst = header->pbDst + i * dstBlock;
        if (s->encode) {
            memcpy(samples, src, PCM_BLOCK);
            gsm_encode(s->codec, samples, dst);
            gsm_encode(s->codec, samples + 160, dst + 32);
        } else {
            gsm_decode(s->codec, src, samples);
            gsm_decode(s->codec, src + 33, samples + 160);
            memcpy(dst, samples, PCM_BLOCK);
        }
    }
    header->cbSrcLengthUsed = blocks * srcBlock;
    header->cbDstLengthUsed = blocks * dstBlock;
    header->fdwStatus |= STATUSF_DONE;
    return MMSYSERR_NOERROR;
}

int acmStreamConvert(void *has, STREAMHEADER *header, uint32_t flags)
{
    struct stream *s;
    if (lock_stream(has, &s)) return MMSYSERR_INVALHANDLE;
    int result = convert(s, header, flags);
    pthread_mutex_unlock(&lock);
    return result;
}
