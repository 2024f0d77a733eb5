/* A plain stand-in for the fingerprint scanner and its native API ftrAPI.dll, written from the
 * library's calls; no device and no matcher. Built as libftrAPI.dll.so for the tests and the
 * example. The finger is the binary PGM (P5) image finger.pgm in the current directory, read at
 * each scan; a template is the version and a grid of the image's block means. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { OK = 0, ERR_CANCELLED = 1, ERR_NO_FINGER = 2, ERR_INVALID_PARAM = 3 };
enum { STATE_FRAME = 1, STATE_SIGNAL = 2 };
enum { SIGNAL_PUT_ON = 1, SIGNAL_TAKE_OFF = 2, SIGNAL_FAKE_SOURCE = 3 };
enum { REPLY_CANCEL = 2 };
enum { PARAM_MAX_TEMPLATE_SIZE = 1 };
#define GRID 8
#define TEMPLATE_SIZE (1 + GRID * GRID)

typedef struct { uint32_t Width, Height; void *pData; } FTR_BITMAP;
typedef void (*CALLBACK)(void *Context, uint32_t StateMask, uint32_t *pResponse, uint32_t Signal, FTR_BITMAP *pBitmap);
typedef struct { CALLBACK CallBack; void *Context; int FARN, Version; uint8_t *pTemplate; int TemplateSize; } COMMON;
typedef struct { COMMON Common; int MaxModels, MIOTControlOff; uint32_t Quality; } ENROLLMENT;
typedef struct { COMMON Common; int bResult, FARNValue; } VERIFICATION;
typedef struct { COMMON Common; } BASE_TEMPLATE;
typedef struct { uint8_t *pTemplate; int TemplateSize, FARN; } IDENTIFY;
typedef struct { int TotalNumber, TemplateSize; uint8_t *pTemplates; } IDENTIFY_ARRAY;

static uint8_t identify_template[TEMPLATE_SIZE];
static int identify_farn;

int FTRInitialize(void) { return OK; }
void FTRTerminate(void) {}
void *new(uint32_t len) { return malloc(len); }
void delete(void *p) { free(p); }

int FTRGetParam(uint32_t param, void **pValue)
{
    if (param != PARAM_MAX_TEMPLATE_SIZE)
        return ERR_INVALID_PARAM;
    *pValue = (void *)(intptr_t)TEMPLATE_SIZE;
    return OK;
}

/* Calls back with the progress in the response buffer; true when the reply is to cancel. */
static int cancelled(COMMON *c, uint32_t state, uint32_t signal, FTR_BITMAP *bitmap, uint32_t count, uint32_t total)
{
    uint32_t response[4] = { sizeof response, count, count > 1, total };
    c->CallBack(c->Context, state, response, signal, bitmap);
    return response[0] == REPLY_CANCEL;
}

/* One scan: put on, the frame, fake source where every pixel is alike, take off. Fills tmpl. */
static int scan(COMMON *c, uint32_t count, uint32_t total, uint8_t *tmpl)
{
    unsigned w = 0, h = 0, max = 0;
    if (c->Version < 1 || c->Version > 3)
        return ERR_INVALID_PARAM;
    FILE *f = fopen("finger.pgm", "rb");
    if (!f)
        return ERR_NO_FINGER;
    int ok = fscanf(f, "P5 %u %u %u", &w, &h, &max) == 3 && fgetc(f) != EOF && w >= GRID && h >= GRID && max < 256;
    uint8_t *px = ok ? malloc((size_t)w * h) : NULL;
    ok = ok && fread(px, 1, (size_t)w * h, f) == (size_t)w * h;
    fclose(f);
    if (!ok) {
        free(px);
        return ERR_NO_FINGER;
    }

    size_t same = 1;
    while (same < (size_t)w * h && px[same] == px[0])
        same++;
    FTR_BITMAP bitmap = { w, h, px };
    int rc = cancelled(c, STATE_SIGNAL, SIGNAL_PUT_ON, NULL, count, total)
        || cancelled(c, STATE_FRAME, 0, &bitmap, count, total)
        || (same == (size_t)w * h && cancelled(c, STATE_SIGNAL, SIGNAL_FAKE_SOURCE, NULL, count, total))
        || cancelled(c, STATE_SIGNAL, SIGNAL_TAKE_OFF, NULL, count, total) ? ERR_CANCELLED : OK;

    tmpl[0] = (uint8_t)c->Version;
    for (int gy = 0; gy < GRID; gy++)
        for (int gx = 0; gx < GRID; gx++) {
            unsigned long sum = 0, n = 0;
            for (unsigned y = gy * h / GRID; y < (gy + 1) * h / GRID; y++)
                for (unsigned x = gx * w / GRID; x < (gx + 1) * w / GRID; x++, n++)
                    sum += px[(size_t)y * w + x];
            tmpl[1 + gy * GRID + gx] = (uint8_t)(sum / n);
        }
    free(px);
    return rc;
}

/* The mean difference of two templates' grids, 0 to 255. */
static int difference(const uint8_t *a, const uint8_t *b)
{
    int d = 0;
    for (int i = 1; i < TEMPLATE_SIZE; i++)
        d += abs(a[i] - b[i]);
    return d / (GRID * GRID);
}

/* The FAR value that two templates reach, on the scale of FarnValues: alike grids reach 10. */
static int far_reached(const uint8_t *a, const uint8_t *b)
{
    return 10 - difference(a, b) / 2;
}

int EnrollmentProcess(ENROLLMENT *p)
{
    uint8_t *t = p->Common.pTemplate, frame[TEMPLATE_SIZE];
    int sum[TEMPLATE_SIZE] = { 0 }, worst = 0, rc;
    if (p->MaxModels < 1)
        return ERR_INVALID_PARAM;
    for (int n = 0; n < p->MaxModels; n++) {
        uint8_t *f = n ? frame : t;
        if ((rc = scan(&p->Common, n + 1, p->MaxModels, f)) != OK)
            return rc;
        int d = difference(t, f);
        if (d > worst)
            worst = d;
        for (int i = 1; i < TEMPLATE_SIZE; i++)
            sum[i] += f[i];
    }
    for (int i = 1; i < TEMPLATE_SIZE; i++)
        t[i] = (uint8_t)(sum[i] / p->MaxModels);
    p->Common.TemplateSize = TEMPLATE_SIZE;
    p->Quality = worst < 100 ? 100 - worst : 0;
    return OK;
}

int VerificationProcess(VERIFICATION *p)
{
    uint8_t frame[TEMPLATE_SIZE];
    int rc = p->Common.FARN < 0 ? ERR_INVALID_PARAM : scan(&p->Common, 1, 1, frame);
    if (rc != OK)
        return rc;
    p->FARNValue = far_reached(frame, p->Common.pTemplate);
    p->bResult = p->FARNValue >= p->Common.FARN;
    return OK;
}

int GetBaseTemplateProcess(BASE_TEMPLATE *p)
{
    p->Common.TemplateSize = TEMPLATE_SIZE;
    return scan(&p->Common, 1, 1, p->Common.pTemplate);
}

int SetParameters4IdentifyProcess(IDENTIFY *p)
{
    if (p->TemplateSize < TEMPLATE_SIZE || p->FARN < 0)
        return ERR_INVALID_PARAM;
    memcpy(identify_template, p->pTemplate, TEMPLATE_SIZE);
    identify_farn = p->FARN;
    return OK;
}

int IdentifyProcess(IDENTIFY_ARRAY *a, int *nValue)
{
    *nValue = -1;
    for (int i = 0; i < a->TotalNumber && *nValue < 0; i++)
        if (far_reached(identify_template, a->pTemplates + (size_t)i * a->TemplateSize) >= identify_farn)
            *nValue = i;
    return OK;
}
