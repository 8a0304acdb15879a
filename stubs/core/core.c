/*
 * Stand-in for core.dll, the product's native display engine, renderer and licence locker, which
 * is not part of this repository. It is not the real engine: it draws each vertex as one pixel of
 * the bind's colour into a BGRA buffer, keeps the engine state that Conversions.disp_engine_t reads,
 * and its licence locker refuses everything. Built by src/Hi.csproj with gcc into core.dll.so.
 */
#include <math.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* ---- layouts shared with the C# structs of the same names ---- */

typedef struct { double a[16]; } mat4d_t; /* column-major: row r, column c at a[c * 4 + r] */
typedef struct { double x, y, z; } vec3d_t;
typedef struct { float x, y, z; } vec3f_t;
typedef struct { vec3d_t min, max; } box3d_t;
typedef struct { int count; intptr_t buffer; } mat_stack_t;

typedef struct {
    mat_stack_t models;
    mat4d_t view, scaleProj, pixelProj, projMat, vpMat;
    int width, height;
    double pixel_width_on_model;
    int is_picking_mode;
    vec3f_t rgb;
    int picking_id;
    float sparkle_rate;
    int reservedInt;
    mat4d_t reservedMat0, reservedMat1, reservedMat2; /* model, inverse model (left unfilled here), model-view */
    float reservedBuf0[16], reservedBuf1[16], reservedBuf2[16];
    double reservedDouble0, reservedDouble1; /* model-view scale and its reciprocal */
    vec3d_t reservedVec;
    intptr_t reservedPtr0, reservedPtr1, reservedPtr2, reservedPtr3;
} bind_t;

typedef struct {
    int is_visible, cursor_x, cursor_y, cursor_pre_x, cursor_pre_y;
    int64_t mouse_buttons; /* bit n: mouse button n held */
} panel_state_t;

typedef struct { float OffsetX, OffsetY, ScaleX, ScaleY; } view_offset_t;
typedef struct { float r, g, b, a; } background_rgba_t;

typedef struct {
    intptr_t Panel;
    void* PanelData;
    intptr_t PanelLength;
    void* PanelCache;
    intptr_t PanelIndex;
    void* PanelOwner;
    panel_state_t PanelState;
    view_offset_t Offset;
    mat4d_t HomeView, FrontView, SideView, TopView, IsometricView;
    background_rgba_t Background;
    mat4d_t ScaleProj, PIXEL_PROJ, MODEL;
} disp_engine_t;

typedef struct {
    uint8_t Buffer[64];
    double PivotX, PivotY, PivotZ;
    int Flags;
    int Count;
} view_state_t;

typedef struct {
    uint64_t Id;
    double Weight;
    int X, Y, Width, Height, Tag;
} metrics_t;

typedef struct {
    uint8_t* Data;
    int Width;
    int Height;
    view_state_t* Owner;
    int Stride;
    metrics_t Info;
} surface_t;

typedef struct {
    const char *HOME, *PAGE_UP, *PAGE_DOWN, *F1, *F2, *F3, *F4, *SHIFT;
    const char *ARROW_LEFT, *ARROW_RIGHT, *ARROW_DOWN, *ARROW_UP;
} key_table_t;
typedef struct { int64_t LEFT_BUTTON, RIGHT_BUTTON; } mouse_table_t;

typedef void (*bind_func_t)(void* ctx, bind_t* bind);
typedef void (*box_func_t)(void* ctx, box3d_t* dst);
typedef void (*frame_func_t)(surface_t* surface, void* ctx);

enum { PIN_ALWAYS_ON_TOP = 1, PIN_ON_CANVAS = 2 };
enum { MODE_VIEW, MODE_PIXEL, MODE_NO_ROTATION_PIXEL };
#define STACK_CAP 64
#define KEY_CAP 32

/* ---- the stand-in's own state, after the shared parts ---- */

typedef struct {
    uint8_t* pixels;
    int width, height;
    view_state_t* pins;
    int pin_count, pin_cap;
} frame_t;

typedef struct {
    float value, saved[STACK_CAP];
    int count;
} float_stack_t;

typedef struct {
    bind_t pub;
    frame_t* frame;
    int mode;
    vec3f_t colors[STACK_CAP];
    int color_count;
    float_stack_t point_size, line_width;
} stub_bind_t;

typedef struct {
    disp_engine_t pub;
    bind_func_t f;
    void* ctx_f;
    box_func_t g;
    void* ctx_g;
    frame_func_t h;
    void* ctx_h;
    mat4d_t view;
    int width, height, terminated;
    int64_t routine_period_ms;
    int idle_backoff_heartbeat_ms, suppress_hover_pick_while_dragging;
    double view_units_per_pixel;
    uint64_t serial;
    char keys[KEY_CAP][32];
    int key_count;
    uint8_t* cache; /* pixel buffer reused between frames; clear_cache frees it */
    size_t cache_size;
} engine_t;

/* ---- matrices ---- */

static mat4d_t mat_identity(void) {
    mat4d_t m = {{0}};
    m.a[0] = m.a[5] = m.a[10] = m.a[15] = 1;
    return m;
}

static mat4d_t mat_mul(const mat4d_t* l, const mat4d_t* r) {
    mat4d_t m;
    for (int c = 0; c < 4; c++)
        for (int row = 0; row < 4; row++) {
            double sum = 0;
            for (int k = 0; k < 4; k++) sum += l->a[k * 4 + row] * r->a[c * 4 + k];
            m.a[c * 4 + row] = sum;
        }
    return m;
}

static mat4d_t mat_rot(double x, double y, double z, double angle) {
    double c = cos(angle), s = sin(angle), t = 1 - c;
    mat4d_t m = mat_identity();
    m.a[0] = t * x * x + c;     m.a[4] = t * x * y - s * z; m.a[8] = t * x * z + s * y;
    m.a[1] = t * x * y + s * z; m.a[5] = t * y * y + c;     m.a[9] = t * y * z - s * x;
    m.a[2] = t * x * z - s * y; m.a[6] = t * y * z + s * x; m.a[10] = t * z * z + c;
    return m;
}

static mat4d_t mat_scale_translate(double sx, double sy, double sz, double tx, double ty, double tz) {
    mat4d_t m = {{0}};
    m.a[0] = sx; m.a[5] = sy; m.a[10] = sz; m.a[15] = 1;
    m.a[12] = tx; m.a[13] = ty; m.a[14] = tz;
    return m;
}

static void transform(const mat4d_t* m, double x, double y, double z, double out[3]) {
    double v[4];
    for (int r = 0; r < 4; r++) v[r] = m->a[r] * x + m->a[4 + r] * y + m->a[8 + r] * z + m->a[12 + r];
    for (int r = 0; r < 3; r++) out[r] = v[r] / v[3];
}

/* Pixel projection of a w x h panel: pixel x right, y down, z as is. */
static mat4d_t pixel_proj(int w, int h) {
    return mat_scale_translate(2.0 / (w > 0 ? w : 1), -2.0 / (h > 0 ? h : 1), 1, -1, 1, 0);
}

/* ---- process-wide state ---- */

static pthread_mutex_t torch;
static pthread_once_t torch_once = PTHREAD_ONCE_INIT;
static __thread void* disp_context;
static int64_t resident_drawings;
static int suppress_default_logo;
#define SUPPRESS_DEFAULT_LOGO 21 /* AuthFeature.SuppressDefaultLogo */
static uint8_t* font_bytes;
static char* font_file;

static void torch_init(void) {
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&torch, &attr);
}

EXPORT int init_disp(double* proj_depth) {
    *proj_depth = 2; /* the stand-in's depth runs from -1 to 1 */
    return 0;
}

EXPORT void finish_disp(void) {
    free(font_bytes);
    free(font_file);
    font_bytes = NULL;
    font_file = NULL;
}

EXPORT const char* disp__gl_vendor(void) { return "core stand-in (stubs/core)"; }
EXPORT const char* disp__gl_renderer(void) { return "stand-in software pixels, no GL"; }
EXPORT const char* disp__gl_version(void) { return "stand-in"; }

EXPORT void disp__set_font_memory(const uint8_t* bytes, int count) {
    free(font_bytes);
    font_bytes = malloc(count > 0 ? count : 1);
    if (count > 0) memcpy(font_bytes, bytes, count);
}

EXPORT void disp__set_font_file(const char* path) {
    free(font_file);
    font_file = strdup(path);
}

EXPORT int disp__get_enable_suppress_default_logo(void) { return suppress_default_logo; }
EXPORT int locker__is_logged_in(int feature);
/* The flag stays off unless the locker grants SuppressDefaultLogo. */
EXPORT int disp__set_enable_suppress_default_logo(int b) {
    int old = suppress_default_logo;
    suppress_default_logo = b && locker__is_logged_in(SUPPRESS_DEFAULT_LOGO);
    return old;
}

EXPORT void* get_disp_context(void) { return disp_context; }

EXPORT void* new_disp_context(void) {
    if (!disp_context) disp_context = malloc(1);
    return disp_context;
}

EXPORT uint8_t delete_disp_context(void) {
    if (!disp_context) return 0;
    free(disp_context);
    disp_context = NULL;
    return 1;
}

EXPORT void* disp_torch__lock(void) {
    pthread_once(&torch_once, torch_init);
    pthread_mutex_lock(&torch);
    return &torch;
}

EXPORT void disp_torch__unlock(void* p) { pthread_mutex_unlock((pthread_mutex_t*)p); }

EXPORT int64_t disp__gl_resident_num(void) { return __atomic_load_n(&resident_drawings, __ATOMIC_SEQ_CST); }

/* ---- drawing ---- */

typedef struct {
    double* buf;
    int count, stamp, primitive, rebuildable;
} drawing_t;

EXPORT drawing_t* drawing__new(const double* buf, int count, int stamp, int primitive, int rebuildable) {
    drawing_t* d = malloc(sizeof *d);
    d->buf = malloc(sizeof(double) * (count > 0 ? count : 1));
    if (count > 0) memcpy(d->buf, buf, sizeof(double) * count);
    d->count = count;
    d->stamp = stamp;
    d->primitive = primitive;
    d->rebuildable = rebuildable;
    __atomic_add_fetch(&resident_drawings, 1, __ATOMIC_SEQ_CST);
    return d;
}

EXPORT void drawing__delete(drawing_t* d) {
    free(d->buf);
    free(d);
    __atomic_sub_fetch(&resident_drawings, 1, __ATOMIC_SEQ_CST);
}

static mat4d_t model_view_proj(const bind_t* b) { return mat_mul(&b->vpMat, &b->reservedMat0); }

/* Pixel position and depth of a model point under the bind's current mode; mvp is the bind's
   model_view_proj, worked out once by the caller. */
static void to_pixel(const stub_bind_t* sb, const mat4d_t* mvp, double x, double y, double z, double out[3]) {
    double ndc[3];
    if (sb->mode == MODE_VIEW) {
        transform(mvp, x, y, z, ndc);
    } else {
        transform(&sb->pub.pixelProj, x, y, z, ndc);
    }
    out[0] = (ndc[0] + 1) / 2 * sb->pub.width;
    out[1] = (1 - ndc[1]) / 2 * sb->pub.height;
    out[2] = ndc[2];
    if (sb->mode == MODE_NO_ROTATION_PIXEL) {
        /* pixel offsets from where the model origin lands */
        transform(mvp, 0, 0, 0, ndc);
        out[0] += (ndc[0] + 1) / 2 * sb->pub.width;
        out[1] += (1 - ndc[1]) / 2 * sb->pub.height;
    }
}

static uint8_t channel(float v) { return (uint8_t)lround(255 * (v < 0 ? 0 : v > 1 ? 1 : v)); }

/* Records are laid out as the stamp's letters read: P (1 double), C (3), N (3), then V (3). */
EXPORT void drawing__display(drawing_t* d, bind_t* bind) {
    stub_bind_t* sb = (stub_bind_t*)bind;
    frame_t* fr = sb->frame;
    if (!fr) return;
    int stride = 3 + ((d->stamp & 1) ? 3 : 0) + ((d->stamp & 2) ? 3 : 0) + ((d->stamp & 4) ? 1 : 0);
    mat4d_t mvp = model_view_proj(bind);
    for (int i = 0; i + stride <= d->count; i += stride) {
        const double* v = d->buf + i + stride - 3;
        double p[3];
        to_pixel(sb, &mvp, v[0], v[1], v[2], p);
        int px = (int)floor(p[0]), py = (int)floor(p[1]);
        if (px < 0 || py < 0 || px >= fr->width || py >= fr->height) continue;
        uint8_t* o = fr->pixels + ((size_t)py * fr->width + px) * 4;
        o[0] = channel(bind->rgb.z);
        o[1] = channel(bind->rgb.y);
        o[2] = channel(bind->rgb.x);
        o[3] = 255;
    }
}

/* ---- pins ---- */

typedef struct { char name[64]; } pin_draw_t;

EXPORT pin_draw_t* PinDraw_Ctor(const char* name) {
    pin_draw_t* p = calloc(1, sizeof *p);
    memcpy(p->name, name, strnlen(name, sizeof p->name)); /* 64 bytes, ended by a zero if shorter */
    return p;
}

EXPORT void PinDraw_Dtor(pin_draw_t* p) { free(p); }

/* The stand-in has no depth buffer, so it never tests occlusion; probe_bias_px goes unused. */
EXPORT void PinDraw_Display(pin_draw_t* p, bind_t* bind, double x, double y, double z, int always_on_top, double probe_bias_px) {
    stub_bind_t* sb = (stub_bind_t*)bind;
    frame_t* fr = sb->frame;
    (void)probe_bias_px;
    if (!fr) return;
    if (fr->pin_count == fr->pin_cap) {
        fr->pin_cap = fr->pin_cap ? fr->pin_cap * 2 : 8;
        fr->pins = realloc(fr->pins, sizeof(view_state_t) * fr->pin_cap);
    }
    view_state_t* v = &fr->pins[fr->pin_count++];
    double px[3];
    mat4d_t mvp = model_view_proj(bind);
    to_pixel(sb, &mvp, x, y, z, px);
    memset(v, 0, sizeof *v);
    memcpy(v->Buffer, p->name, sizeof v->Buffer);
    v->PivotX = px[0];
    v->PivotY = px[1];
    v->PivotZ = px[2];
    v->Flags = (always_on_top ? PIN_ALWAYS_ON_TOP : 0) |
               (px[0] >= 0 && px[1] >= 0 && px[0] < fr->width && px[1] < fr->height ? PIN_ON_CANVAS : 0);
    v->Count = bind->picking_id;
}

/* ---- bind state ---- */

EXPORT void bind__push_color(bind_t* b) {
    stub_bind_t* sb = (stub_bind_t*)b;
    if (sb->color_count < STACK_CAP) sb->colors[sb->color_count++] = b->rgb;
}

EXPORT void bind__push_load_color(bind_t* b, const vec3d_t* rgb) {
    bind__push_color(b);
    b->rgb = (vec3f_t){(float)rgb->x, (float)rgb->y, (float)rgb->z};
}

EXPORT void bind__pop_color(bind_t* b) {
    stub_bind_t* sb = (stub_bind_t*)b;
    if (sb->color_count > 0) b->rgb = sb->colors[--sb->color_count];
}

static void push_float(float_stack_t* s) {
    if (s->count < STACK_CAP) s->saved[s->count++] = s->value;
}

static void pop_float(float_stack_t* s) {
    if (s->count > 0) s->value = s->saved[--s->count];
}

static void push_load_float(float_stack_t* s, float value) {
    push_float(s);
    s->value = value;
}

EXPORT void bind__push_point_size(bind_t* b) { push_float(&((stub_bind_t*)b)->point_size); }
EXPORT void bind__push_load_point_size(bind_t* b, float size) { push_load_float(&((stub_bind_t*)b)->point_size, size); }
EXPORT void bind__pop_point_size(bind_t* b) { pop_float(&((stub_bind_t*)b)->point_size); }
EXPORT void bind__push_line_width(bind_t* b) { push_float(&((stub_bind_t*)b)->line_width); }
EXPORT void bind__push_load_line_width(bind_t* b, float width) { push_load_float(&((stub_bind_t*)b)->line_width, width); }
EXPORT void bind__pop_line_width(bind_t* b) { pop_float(&((stub_bind_t*)b)->line_width); }

/* Pixel modes take later vertices as panel pixels, x right and y down; the covering mode draws
   on top of everything, which the stand-in, with no depth, does anyway. */
EXPORT void bind__push_pixel_mode(bind_t* b) { ((stub_bind_t*)b)->mode = MODE_PIXEL; }
EXPORT void bind__push_covering_pixel_mode(bind_t* b) { ((stub_bind_t*)b)->mode = MODE_PIXEL; }
EXPORT void bind__push_no_rotation_pixel_mode(bind_t* b) { ((stub_bind_t*)b)->mode = MODE_NO_ROTATION_PIXEL; }

/* 0: no overlap, 1: partial, 2: inside; the sphere is taken by its bounding cube. */
EXPORT int bind__getMvpBoxRelation(bind_t* b, const vec3d_t* c, double r) {
    mat4d_t mvp = model_view_proj(b);
    double lo[3] = {INFINITY, INFINITY, INFINITY}, hi[3] = {-INFINITY, -INFINITY, -INFINITY};
    for (int i = 0; i < 8; i++) {
        double p[3];
        transform(&mvp, c->x + (i & 1 ? r : -r), c->y + (i & 2 ? r : -r), c->z + (i & 4 ? r : -r), p);
        for (int k = 0; k < 3; k++) {
            if (p[k] < lo[k]) lo[k] = p[k];
            if (p[k] > hi[k]) hi[k] = p[k];
        }
    }
    int inside = 1;
    for (int k = 0; k < 3; k++) {
        if (hi[k] < -1 || lo[k] > 1) return 0;
        if (lo[k] < -1 || hi[k] > 1) inside = 0;
    }
    return inside ? 2 : 1;
}

/* ---- engine ---- */

static engine_t* engine_of(disp_engine_t* p) { return (engine_t*)p; }

EXPORT disp_engine_t* disp_engine__new(bind_func_t f, void* ctx_f, box_func_t g, void* ctx_g, frame_func_t h, void* ctx_h) {
    engine_t* e = calloc(1, sizeof *e);
    e->f = f; e->ctx_f = ctx_f;
    e->g = g; e->ctx_g = ctx_g;
    e->h = h; e->ctx_h = ctx_h;
    disp_engine_t* d = &e->pub;
    d->TopView = mat_identity();
    d->FrontView = mat_rot(1, 0, 0, -M_PI / 2);
    mat4d_t z90 = mat_rot(0, 0, 1, -M_PI / 2);
    d->SideView = mat_mul(&d->FrontView, &z90);
    mat4d_t z45 = mat_rot(0, 0, 1, -M_PI / 4), tilt = mat_rot(1, 0, 0, -acos(1 / sqrt(3)));
    d->IsometricView = mat_mul(&tilt, &z45);
    /* home: a three-quarter view from the front right, above */
    mat4d_t z30 = mat_rot(0, 0, 1, -M_PI / 6), x60 = mat_rot(1, 0, 0, -M_PI / 3);
    d->HomeView = mat_mul(&x60, &z30);
    d->Background = (background_rgba_t){0, 0, 0, 1};
    d->ScaleProj = mat_identity();
    d->PIXEL_PROJ = pixel_proj(0, 0);
    d->MODEL = mat_identity();
    e->view = d->HomeView;
    e->routine_period_ms = 16;
    e->view_units_per_pixel = 1;
    return d;
}

EXPORT void disp_engine__delete(disp_engine_t* p) {
    engine_t* e = engine_of(p);
    free(e->cache);
    free(e);
}

EXPORT mat4d_t* disp_engine__get_view(disp_engine_t* p) { return &engine_of(p)->view; }

/* Draws one w x h frame of the displayee and hands it to cb. */
static void make_frame(engine_t* e, int w, int h, frame_func_t cb, void* ctx) {
    if (w < 0) w = 0;
    if (h < 0) h = 0;
    box3d_t box = {{HUGE_VAL, HUGE_VAL, HUGE_VAL}, {-HUGE_VAL, -HUGE_VAL, -HUGE_VAL}};
    if (e->g) e->g(e->ctx_g, &box);
    if (!(box.min.x <= box.max.x && box.min.y <= box.max.y && box.min.z <= box.max.z))
        box = (box3d_t){{-1, -1, -1}, {1, 1, 1}};

    /* Fit the box, turned by the view, into the panel; the view's own shift stays visible. */
    double cx = (box.min.x + box.max.x) / 2, cy = (box.min.y + box.max.y) / 2, cz = (box.min.z + box.max.z) / 2;
    double dx = box.max.x - box.min.x, dy = box.max.y - box.min.y, dz = box.max.z - box.min.z;
    double radius = sqrt(dx * dx + dy * dy + dz * dz) / 2;
    if (radius <= 0) radius = 1;
    const mat4d_t* v = &e->view;
    double vc[3];
    for (int r = 0; r < 3; r++) vc[r] = v->a[r] * cx + v->a[4 + r] * cy + v->a[8 + r] * cz;
    double aspect = h > 0 ? (double)w / h : 1;
    double sx = (aspect >= 1 ? 1 / aspect : 1) / radius, sy = (aspect >= 1 ? 1 : aspect) / radius, sz = -1 / radius;
    mat4d_t fit = mat_scale_translate(sx, sy, sz, -sx * vc[0], -sy * vc[1], -sz * vc[2]);

    stub_bind_t* sb = calloc(1, sizeof *sb);
    bind_t* b = &sb->pub;
    b->view = *v;
    b->scaleProj = e->pub.ScaleProj;
    int panel = w == e->width && h == e->height; /* a panel frame, not a snapshot at another size */
    b->pixelProj = panel ? e->pub.PIXEL_PROJ : pixel_proj(w, h);
    b->projMat = mat_mul(&e->pub.ScaleProj, &fit);
    b->vpMat = mat_mul(&b->projMat, v);
    b->width = w;
    b->height = h;
    b->rgb = (vec3f_t){1, 1, 1};
    b->reservedMat0 = e->pub.MODEL;
    b->reservedMat2 = mat_mul(v, &e->pub.MODEL);
    const double* mv = b->reservedMat2.a;
    b->reservedDouble0 = sqrt(mv[0] * mv[0] + mv[1] * mv[1] + mv[2] * mv[2]);
    b->reservedDouble1 = b->reservedDouble0 > 0 ? 1 / b->reservedDouble0 : 0;
    b->pixel_width_on_model = w > 0 && b->projMat.a[0] != 0 ? 2 / (fabs(b->projMat.a[0]) * w * b->reservedDouble0) : 0;
    sb->point_size.value = sb->line_width.value = 1;
    if (panel && w > 0) e->view_units_per_pixel = 2 / (sx * w);

    size_t size = (size_t)w * h * 4;
    if (e->cache_size != size || !e->cache) {
        free(e->cache);
        e->cache = malloc(size ? size : 1);
        e->cache_size = size;
    }
    background_rgba_t bg = e->pub.Background;
    for (size_t i = 0; i < size; i += 4) {
        e->cache[i] = channel(bg.b);
        e->cache[i + 1] = channel(bg.g);
        e->cache[i + 2] = channel(bg.r);
        e->cache[i + 3] = channel(bg.a);
    }
    frame_t fr = {e->cache, w, h, NULL, 0, 0};
    sb->frame = &fr;
    if (e->f) e->f(e->ctx_f, b);

    surface_t s = {e->cache, w, h, fr.pins, w * 4,
                   {++e->serial, 2 * radius, 0, 0, w, h, fr.pin_count}};
    if (cb) cb(&s, ctx);
    free(fr.pins);
    free(sb);
}

EXPORT void disp_engine__start(disp_engine_t* p, int w, int h) {
    engine_t* e = engine_of(p);
    e->terminated = 0;
    e->width = w;
    e->height = h;
    p->PIXEL_PROJ = pixel_proj(w, h);
    make_frame(e, w, h, e->h, e->ctx_h);
}

EXPORT void disp_engine__terminate(disp_engine_t* p) { engine_of(p)->terminated = 1; }

EXPORT void disp_engine__resize(disp_engine_t* p, int w, int h) {
    engine_t* e = engine_of(p);
    e->width = w;
    e->height = h;
    p->PIXEL_PROJ = pixel_proj(w, h);
    if (!e->terminated) make_frame(e, w, h, e->h, e->ctx_h);
}

EXPORT void disp_engine__snapshot(disp_engine_t* p, frame_func_t cb, void* ctx) {
    engine_t* e = engine_of(p);
    make_frame(e, e->width, e->height, cb, ctx);
}

EXPORT void disp_engine__snapshot_with_panel_size(disp_engine_t* p, frame_func_t cb, void* ctx, int w, int h) {
    make_frame(engine_of(p), w, h, cb, ctx);
}

EXPORT void disp_engine__show(disp_engine_t* p) { p->PanelState.is_visible = 1; }
EXPORT void disp_engine__hide(disp_engine_t* p) { p->PanelState.is_visible = 0; }

EXPORT void disp_engine__clear_cache(disp_engine_t* p) {
    engine_t* e = engine_of(p);
    free(e->cache);
    e->cache = NULL;
    e->cache_size = 0;
}

EXPORT void disp_engine__set_routine_period(disp_engine_t* p, int64_t ms) { engine_of(p)->routine_period_ms = ms; }
EXPORT int64_t disp_engine__get_routine_period(disp_engine_t* p) { return engine_of(p)->routine_period_ms; }
EXPORT void disp_engine__set_idle_backoff_heartbeat_ms(disp_engine_t* p, int ms) { engine_of(p)->idle_backoff_heartbeat_ms = ms; }
EXPORT void disp_engine__set_suppress_hover_pick_while_dragging(disp_engine_t* p, int b) { engine_of(p)->suppress_hover_pick_while_dragging = b; }

/* ---- views ---- */

static void set_view(disp_engine_t* p, const mat4d_t* m) { engine_of(p)->view = *m; }
EXPORT void disp_engine__set_view_to_home_view(disp_engine_t* p) { set_view(p, &p->HomeView); }
EXPORT void disp_engine__set_view_to_front_view(disp_engine_t* p) { set_view(p, &p->FrontView); }
EXPORT void disp_engine__set_view_to_side_view(disp_engine_t* p) { set_view(p, &p->SideView); }
EXPORT void disp_engine__set_view_to_top_view(disp_engine_t* p) { set_view(p, &p->TopView); }
EXPORT void disp_engine__set_view_to_isometric_view(disp_engine_t* p) { set_view(p, &p->IsometricView); }

/* Shifts the view by dx, dy view units. */
EXPORT void disp_engine__translate_view(disp_engine_t* p, double dx, double dy) {
    engine_t* e = engine_of(p);
    mat4d_t m = mat_scale_translate(1, 1, 1, dx, dy, 0);
    e->view = mat_mul(&m, &e->view);
}

/* Turns the view theta_0 radians about the screen's up axis and theta_1 about its right axis. */
EXPORT void disp_engine__rotate_view(disp_engine_t* p, double theta_0, double theta_1) {
    engine_t* e = engine_of(p);
    mat4d_t ry = mat_rot(0, 1, 0, theta_0), rx = mat_rot(1, 0, 0, theta_1);
    mat4d_t m = mat_mul(&rx, &ry);
    e->view = mat_mul(&m, &e->view);
}

/* Turns theta_0 about the model's z axis, so z keeps pointing the same way on screen, and theta_1
   about the screen's right axis. */
EXPORT void disp_engine__rotate_view_without_height_adjustment(disp_engine_t* p, double theta_0, double theta_1) {
    engine_t* e = engine_of(p);
    mat4d_t rz = mat_rot(0, 0, 1, theta_0), rx = mat_rot(1, 0, 0, theta_1);
    mat4d_t m = mat_mul(&e->view, &rz);
    e->view = mat_mul(&rx, &m);
}

/* Zooms by (1 + ratio) per wheel step of dy. */
EXPORT void disp_engine__transform_view_by_mouse_wheel_moving(disp_engine_t* p, int dx, int dy, double ratio) {
    double f = pow(1 + ratio, dy);
    mat4d_t s = mat_scale_translate(f, f, f, 0, 0, 0);
    (void)dx;
    p->ScaleProj = mat_mul(&s, &p->ScaleProj);
}

/* A plain wheel scrolls the view by dx, dy pixels. */
EXPORT void disp_engine__mouse_wheel_move(disp_engine_t* p, int dx, int dy) {
    double u = engine_of(p)->view_units_per_pixel;
    disp_engine__translate_view(p, dx * u, -dy * u);
}

/* ---- input ---- */

static int key_index(engine_t* e, const char* key) {
    for (int i = 0; i < e->key_count; i++)
        if (strncmp(e->keys[i], key, sizeof e->keys[0] - 1) == 0) return i; /* as stored: cut to 31 */
    return -1;
}

EXPORT void disp_engine__key_press(disp_engine_t* p, const char* key) {
    engine_t* e = engine_of(p);
    if (!key || key_index(e, key) >= 0 || e->key_count == KEY_CAP) return;
    strncpy(e->keys[e->key_count], key, sizeof e->keys[0] - 1);
    e->keys[e->key_count++][sizeof e->keys[0] - 1] = 0;
}

EXPORT void disp_engine__key_release(disp_engine_t* p, const char* key) {
    engine_t* e = engine_of(p);
    int i = key ? key_index(e, key) : -1;
    if (i < 0) return;
    memmove(e->keys[i], e->keys[i + 1], sizeof e->keys[0] * (e->key_count - i - 1));
    e->key_count--;
}

EXPORT int panel_state__is_key_pressed(panel_state_t* state, const char* key) {
    engine_t* e = (engine_t*)((char*)state - offsetof(disp_engine_t, PanelState));
    return key && key_index(e, key) >= 0;
}

EXPORT void disp_engine__mouse_press(disp_engine_t* p, int64_t button) { p->PanelState.mouse_buttons |= (int64_t)1 << button; }
EXPORT void disp_engine__mouse_release(disp_engine_t* p, int64_t button) { p->PanelState.mouse_buttons &= ~((int64_t)1 << button); }

EXPORT void disp_engine__mouse_move(disp_engine_t* p, int x, int y) {
    panel_state_t* s = &p->PanelState;
    s->cursor_pre_x = s->cursor_x;
    s->cursor_pre_y = s->cursor_y;
    s->cursor_x = x;
    s->cursor_y = y;
}

/* The cursor is gone: no movement is pending and no button stays held. */
EXPORT void disp_engine__mouse_leave(disp_engine_t* p) {
    panel_state_t* s = &p->PanelState;
    s->cursor_pre_x = s->cursor_x;
    s->cursor_pre_y = s->cursor_y;
    s->mouse_buttons = 0;
}

/* x, y is where the cursor is now; the drag is its way from the previous cursor position. The
   table's left button turns the view 0.01 radian per pixel, its right button shifts it. */
EXPORT void disp_engine__transform_view_by_mouse_drag(disp_engine_t* p, int x, int y, mouse_table_t* table) {
    panel_state_t* s = &p->PanelState;
    int dx = x - s->cursor_pre_x, dy = y - s->cursor_pre_y;
    double u = engine_of(p)->view_units_per_pixel;
    if (s->mouse_buttons >> table->LEFT_BUTTON & 1)
        disp_engine__rotate_view(p, dx * 0.01, dy * 0.01);
    else if (s->mouse_buttons >> table->RIGHT_BUTTON & 1)
        disp_engine__translate_view(p, dx * u, -dy * u);
}

static int is_key(const char* key, const char* entry) { return entry && strcmp(key, entry) == 0; }

/* HOME and F1 to F4 set the preset views, PAGE_UP and PAGE_DOWN zoom, and the arrows turn the view
   by 15 degrees, or shift it by 10 pixels while the table's SHIFT is held. */
EXPORT void disp_engine__transform_view_by_key_pressing(disp_engine_t* p, const char* key, key_table_t* table) {
    if (!key) return;
    engine_t* e = engine_of(p);
    double step = M_PI / 12, shift = 10 * e->view_units_per_pixel;
    int shifted = table->SHIFT && key_index(e, table->SHIFT) >= 0;
    int h = is_key(key, table->ARROW_RIGHT) - is_key(key, table->ARROW_LEFT);
    int v = is_key(key, table->ARROW_UP) - is_key(key, table->ARROW_DOWN);
    if (is_key(key, table->HOME)) disp_engine__set_view_to_home_view(p);
    else if (is_key(key, table->F1)) disp_engine__set_view_to_front_view(p);
    else if (is_key(key, table->F2)) disp_engine__set_view_to_side_view(p);
    else if (is_key(key, table->F3)) disp_engine__set_view_to_top_view(p);
    else if (is_key(key, table->F4)) disp_engine__set_view_to_isometric_view(p);
    else if (is_key(key, table->PAGE_UP)) disp_engine__transform_view_by_mouse_wheel_moving(p, 0, 1, 0.2);
    else if (is_key(key, table->PAGE_DOWN)) disp_engine__transform_view_by_mouse_wheel_moving(p, 0, -1, 0.2);
    else if (h || v) {
        if (shifted) disp_engine__translate_view(p, h * shift, v * shift);
        else disp_engine__rotate_view(p, h * step, -v * step);
    }
}

/* ---- licence locker: the stand-in holds no licence and no lease, so it refuses everything ---- */

static int cap_resolution_ratio, cap_steps, steps_taken;
static int64_t lease_steps_left = -1;

EXPORT int locker__is_logged_in(int feature) { (void)feature; return 0; }
EXPORT int locker__use_lease(void) { return 0; }
/* No grant can be verified here: NoVerifier. */
EXPORT int locker__lease_install(const char* jws, int remaining_seconds, const char* mid) {
    (void)jws; (void)remaining_seconds; (void)mid;
    return -9;
}
EXPORT int locker__lease_state(void) { return 0; }          /* LeaseState.None: no grant */
EXPORT int locker__lease_seconds_left(void) { return -1; }  /* no clock open */
EXPORT int locker__resolution_cap_ratio(void) { return cap_resolution_ratio; }
EXPORT int locker__step_cap(void) { return cap_steps; }
EXPORT int locker__steps_taken(void) { return steps_taken; }
EXPORT int locker__step_consume(int resident_steps) { (void)resident_steps; return -1; } /* no valid lease */
EXPORT void locker__step_reset(int resident_steps) { steps_taken = resident_steps; }

/* A cap only ever tightens: a new value is taken when there is none yet or it is lower. */
static int tighten(int* cap, int value) {
    if (value <= 0 || (*cap > 0 && value >= *cap)) return 0;
    *cap = value;
    return 1;
}

EXPORT int locker__tighten_caps(int resolution_cap_ratio, int step_cap) {
    int a = tighten(&cap_resolution_ratio, resolution_cap_ratio);
    int b = tighten(&cap_steps, step_cap);
    return a || b;
}

EXPORT int locker__lease_steps_tighten_for_test(int64_t left) {
    if (left < 0 || (lease_steps_left >= 0 && left >= lease_steps_left)) return 0;
    lease_steps_left = left;
    return 1;
}

EXPORT void locker__lease_steps_tighten(int64_t left) { locker__lease_steps_tighten_for_test(left); }
EXPORT int64_t locker__lease_steps_left(void) { return lease_steps_left; }

EXPORT void locker__release_test_caps(void) {
    cap_resolution_ratio = cap_steps = 0;
    lease_steps_left = -1;
}

/* Without a licence the grid is the reference size, whatever the cap; the stand-in holds none. */
EXPORT double cbtr__licensed_grid_width(double reference_size_mm) { return reference_size_mm; }
