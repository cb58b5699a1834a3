/*
 * Stand-in for msc, the client library of a cloud speech-recognition service: only the entry
 * points that RecogSession declares. It recognises nothing: the text it hands back is computed
 * from the audio written to the session (its length in seconds and its loudness), in two pieces.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MSP_SUCCESS 0
#define MSP_ERROR_INVALID_PARA 10106
#define MSP_ERROR_NOT_LOGIN 10110
#define MSP_ERROR_INVALID_HANDLE 10108
#define MSP_AUDIO_SAMPLE_LAST 4
#define MSP_EP_IN_SPEECH 1
#define MSP_REC_STATUS_SUCCESS 0
#define MSP_REC_STATUS_INCOMPLETE 2
#define MSP_REC_STATUS_COMPLETE 5

typedef struct {
    char id[32];          /* the session id handed out: the struct's own address */
    unsigned char *audio;
    size_t length;
    int rate;
    int last_written;
    char pieces[2][64];
    int handed;           /* pieces handed back so far */
} session;

static int logged_in;
static int session_count;

/* Logs in when the parameters name a non-empty appid, as "appid = 123, work_dir = ." */
int MSPLogin(const char *usr, const char *pwd, const char *params)
{
    const char *p = params ? strstr(params, "appid") : NULL;
    if (!p)
        return MSP_ERROR_INVALID_PARA;
    p += strlen("appid");
    while (*p == ' ' || *p == '=')
        p++;
    if (*p == '\0' || *p == ',')
        return MSP_ERROR_INVALID_PARA;
    logged_in = 1;
    return MSP_SUCCESS;
}

int MSPLogout(void)
{
    logged_in = 0;
    return MSP_SUCCESS;
}

/* The audio rate comes from "rate=" in the parameters, 16000 when absent. */
const char *QISRSessionBegin(const char *grammar, const char *params, int *error)
{
    if (!logged_in) {
        *error = MSP_ERROR_NOT_LOGIN;
        return NULL;
    }
    session *s = calloc(1, sizeof(session));
    const char *rate = params ? strstr(params, "rate=") : NULL;
    s->rate = rate ? atoi(rate + 5) : 16000;
    if (s->rate <= 0)
        s->rate = 16000;
    snprintf(s->id, sizeof s->id, "sid%d", ++session_count);
    *error = MSP_SUCCESS;
    return s->id;
}

/* Keeps the audio; once the last block is written the text is ready. */
int QISRAudioWrite(const char *sid, const void *data, unsigned int length, int status, int *ep, int *rec)
{
    session *s = (session *)sid;
    if (!s)
        return MSP_ERROR_INVALID_HANDLE;
    if (length > 0) {
        s->audio = realloc(s->audio, s->length + length);
        memcpy(s->audio + s->length, data, length);
        s->length += length;
    }
    *ep = MSP_EP_IN_SPEECH;
    *rec = MSP_REC_STATUS_INCOMPLETE;
    if (status == MSP_AUDIO_SAMPLE_LAST) {
        const short *pcm = (const short *)s->audio;
        size_t n = s->length / 2;
        double sum = 0;
        for (size_t i = 0; i < n; i++)
            sum += (double)pcm[i] * pcm[i];
        snprintf(s->pieces[0], sizeof s->pieces[0], "%.2f s", (double)n / s->rate);
        snprintf(s->pieces[1], sizeof s->pieces[1], ", loudness %.3f", n ? sqrt(sum / n) / 32768 : 0.0);
        s->last_written = 1;
        *rec = MSP_REC_STATUS_SUCCESS;
    }
    return MSP_SUCCESS;
}

/* Hands back the next piece; the last one comes with status 5. */
const char *QISRGetResult(const char *sid, int *status, int wait, int *error)
{
    session *s = (session *)sid;
    if (!s) {
        *error = MSP_ERROR_INVALID_HANDLE;
        return NULL;
    }
    *error = MSP_SUCCESS;
    if (!s->last_written) {
        *status = MSP_REC_STATUS_INCOMPLETE;
        return NULL;
    }
    if (s->handed >= 2) {
        *status = MSP_REC_STATUS_COMPLETE;
        return NULL;
    }
    s->handed++;
    *status = s->handed == 2 ? MSP_REC_STATUS_COMPLETE : MSP_REC_STATUS_SUCCESS;
    return s->pieces[s->handed - 1];
}

int QISRSessionEnd(const char *sid, const char *hints)
{
    session *s = (session *)sid;
    if (!s)
        return MSP_ERROR_INVALID_HANDLE;
    free(s->audio);
    free(s);
    return MSP_SUCCESS;
}
