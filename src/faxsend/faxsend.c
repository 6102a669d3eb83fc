/*
 * faxsend: the fax engine behind FaxSendNative.cs (DllImport "faxsend.dll", Cdecl).
 * A thin layer over spandsp's audio fax (fax_*) and T.30 (t30_*) calls; TIFF goes through libtiff.
 */
#include <stdlib.h>
#include <stdint.h>
#include <tiffio.h>
#include <spandsp.h>

#ifdef _WIN32
#define FAXSEND_API __declspec(dllexport)
#else
#define FAXSEND_API __attribute__((visibility("default")))
#endif

typedef void (*faxsend_completion_cb)(void *user, int completion_code, int pages, int bit_rate);
typedef void (*faxsend_frame_cb)(void *user, int incoming, const uint8_t *msg, int len);
typedef void (*faxsend_phase_cb)(void *user, int result_code);

typedef struct
{
    fax_state_t *fax;
    int receiver;
    faxsend_completion_cb completion;
    void *completion_user;
    faxsend_frame_cb frame;
    void *frame_user;
    faxsend_phase_cb phase_b;
    void *phase_b_user;
    faxsend_phase_cb phase_d;
    void *phase_d_user;
} faxsend_t;

static void on_phase_e(t30_state_t *t30, void *user, int completion_code)
{
    faxsend_t *f = user;
    t30_stats_t stats;

    if (f->completion == NULL)
        return;
    t30_get_transfer_statistics(t30, &stats);
    f->completion(f->completion_user, completion_code,
                  f->receiver ? stats.pages_rx : stats.pages_tx, stats.bit_rate);
}

static void on_frame(t30_state_t *t30, void *user, int direction, const uint8_t msg[], int len)
{
    faxsend_t *f = user;

    (void) t30;
    if (f->frame)
        f->frame(f->frame_user, direction, msg, len);
}

/* spandsp hands phase B and D the T.30 frame code; the callbacks get the T.30 status (T30_ERR_*) instead. */
static int current_status(t30_state_t *t30)
{
    t30_stats_t stats;

    t30_get_transfer_statistics(t30, &stats);
    return stats.current_status;
}

static int on_phase_b(t30_state_t *t30, void *user, int result)
{
    faxsend_t *f = user;

    (void) result;
    if (f->phase_b)
        f->phase_b(f->phase_b_user, current_status(t30));
    return T30_ERR_OK;
}

static int on_phase_d(t30_state_t *t30, void *user, int result)
{
    faxsend_t *f = user;

    (void) result;
    if (f->phase_d)
        f->phase_d(f->phase_d_user, current_status(t30));
    return T30_ERR_OK;
}

/* Shared by both create calls; NULL when spandsp can't be set up. */
static faxsend_t *create(const char *tiff_path, const char *local_ident, int receiver)
{
    faxsend_t *f;
    t30_state_t *t30;

    if (tiff_path == NULL || (f = calloc(1, sizeof(*f))) == NULL)
        return NULL;
    f->receiver = receiver;
    /* The sender is the calling party, the receiver the answering party. */
    if ((f->fax = fax_init(NULL, !receiver)) == NULL || (t30 = fax_get_t30_state(f->fax)) == NULL)
    {
        if (f->fax)
            fax_free(f->fax);
        free(f);
        return NULL;
    }
    if (receiver)
        t30_set_rx_file(t30, tiff_path, -1);
    else
        t30_set_tx_file(t30, tiff_path, -1, -1);
    if (local_ident)
        t30_set_tx_ident(t30, local_ident);
    t30_set_phase_b_handler(t30, on_phase_b, f);
    t30_set_phase_d_handler(t30, on_phase_d, f);
    t30_set_phase_e_handler(t30, on_phase_e, f);
    t30_set_real_time_frame_handler(t30, on_frame, f);
    return f;
}

FAXSEND_API faxsend_t *faxsend_create(const char *tiff_path, const char *local_ident)
{
    return create(tiff_path, local_ident, 0);
}

FAXSEND_API faxsend_t *faxsend_create_receiver(const char *tiff_out_path, const char *local_ident)
{
    return create(tiff_out_path, local_ident, 1);
}

FAXSEND_API void faxsend_set_completion_callback(faxsend_t *f, faxsend_completion_cb cb, void *user)
{
    f->completion = cb;
    f->completion_user = user;
}

FAXSEND_API void faxsend_set_frame_callback(faxsend_t *f, faxsend_frame_cb cb, void *user)
{
    f->frame = cb;
    f->frame_user = user;
}

FAXSEND_API void faxsend_set_phase_b_callback(faxsend_t *f, faxsend_phase_cb cb, void *user)
{
    f->phase_b = cb;
    f->phase_b_user = user;
}

FAXSEND_API void faxsend_set_phase_d_callback(faxsend_t *f, faxsend_phase_cb cb, void *user)
{
    f->phase_d = cb;
    f->phase_d_user = user;
}

/* Bit masks of spandsp's T30_SUPPORT_* values (e.g. 2 = T30_SUPPORT_T4_1D_COMPRESSION). */
FAXSEND_API void faxsend_set_supported_modems(faxsend_t *f, int supported_modems)
{
    t30_set_supported_modems(fax_get_t30_state(f->fax), supported_modems);
}

FAXSEND_API void faxsend_set_supported_compressions(faxsend_t *f, int supported_compressions)
{
    t30_set_supported_compressions(fax_get_t30_state(f->fax), supported_compressions);
}

FAXSEND_API int faxsend_rx(faxsend_t *f, int16_t *samples, int count)
{
    return fax_rx(f->fax, samples, count);
}

/* Returns the number of samples written, at most max. */
FAXSEND_API int faxsend_tx(faxsend_t *f, int16_t *buf, int max)
{
    return fax_tx(f->fax, buf, max);
}

FAXSEND_API void faxsend_free(faxsend_t *f)
{
    if (f == NULL)
        return;
    fax_free(f->fax);
    free(f);
}
