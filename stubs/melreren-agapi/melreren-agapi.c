/* Stand-in for the native hand-pose and gesture detection library melreren-agapi: the entry
 * points the plug-in calls on this platform, doing the work the plug-in expects of them. Its
 * licence check refuses every key. One lock guards the state, since the plug-in detects on a
 * worker thread. */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ORIENTATION_ALL 0x3F0000u
#define LICENSE_STATUS_NOT_AUTHORIZED 0xE0
#define MAX_ENTRIES 256

/* Mirrors of AgapiNative's structs, field by field. */
typedef struct { float x, y, z, width, height; float q[4]; } Rect3dF;

typedef struct {
    uint64_t timestamp;
    uint16_t width, height;
    double LICC[4];
    double NICC[16];
    double FOV[2];
    uint16_t padding;
    uint8_t colorFormat;
    uint8_t origin;
    uint16_t stride;
    const uint8_t *data;
} Frame;

typedef struct {
    uint32_t uid, parent_uid;
    Rect3dF rel_image, abs_camera, rel_area;
    char *object_string;
    float separation, strength;
    uint32_t pose, orientation;
    int32_t property_flags, age_in_frames;
    uint64_t entry_time, latest_time;
} Item;

typedef struct { uint32_t type; Item item; Item itemOld; uint32_t path_type; float path_motion[3]; } Event;

typedef struct { uint32_t total, totalPoses, totalTransitions, totalPaths; Event *data; } EventList;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Registration tables: counted entries keyed by every argument but the action. */
typedef struct { uint32_t key[4]; int count; float region[4]; } Entry;
typedef struct { Entry e[MAX_ENTRIES]; int n; } Table;

static Table poses, transitions, paths, conds;

static Entry *find(Table *t, const uint32_t *key)
{
    for (int i = 0; i < t->n; i++)
        if (memcmp(t->e[i].key, key, sizeof t->e[i].key) == 0)
            return &t->e[i];
    return NULL;
}

static void drop(Table *t, Entry *e)
{
    *e = t->e[--t->n];
}

/* action > 0 adds that many, -1 removes one, 0 removes the key (all keys when it is all zeros). */
static int change(Table *t, uint32_t k0, uint32_t k1, uint32_t k2, uint32_t k3, int action, int valid, const float *region)
{
    uint32_t key[4] = { k0, k1, k2, k3 };
    pthread_mutex_lock(&lock);
    Entry *e = find(t, key);
    int status = 0;
    if (action > 0) {
        if (!valid || (!e && t->n == MAX_ENTRIES)) {
            status = 1;
        } else {
            if (!e) {
                e = &t->e[t->n++];
                memset(e, 0, sizeof *e);
                memcpy(e->key, key, sizeof key);
            }
            e->count += action;
            if (region) memcpy(e->region, region, sizeof e->region);
        }
    } else if (action == -1) {
        if (!e) status = 1;
        else if (--e->count == 0) drop(t, e);
    } else if (action == 0) {
        if ((k0 | k1 | k2 | k3) == 0) t->n = 0;
        else if (e) drop(t, e);
    } else {
        status = 1;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int agapi_init(const char *arg)
{
    (void)arg;
    return LICENSE_STATUS_NOT_AUTHORIZED;
}

/* .NET frees a returned LPStr with free(), so the text is malloc'ed. */
char *agapi_text2show(void)
{
    return strdup("License not authorized for this product.");
}

const char *agapi_get_version(void)
{
    return "melreren-agapi stand-in 1.0.0";
}

int agapi_register(uint32_t pose, uint32_t orientation, int action)
{
    return change(&poses, pose, orientation, 0, 0, action, pose && (orientation & ORIENTATION_ALL), NULL);
}

int agapi_register_transition(uint32_t pose_in, uint32_t orientation_in, uint32_t pose_out, uint32_t orientation_out, int action)
{
    int valid = pose_in && pose_out && (orientation_in & ORIENTATION_ALL) && (orientation_out & ORIENTATION_ALL);
    return change(&transitions, pose_in, orientation_in, pose_out, orientation_out, action, valid, NULL);
}

int agapi_register_path(uint32_t pose, uint32_t orientation, uint32_t path, int action)
{
    return change(&paths, pose, orientation, path, 0, action, pose && (orientation & ORIENTATION_ALL), NULL);
}

/* The region is relative to the parent's box. */
int agapi_register_cond(uint32_t pose, uint32_t parent, float x, float y, float width, float height, int action)
{
    float region[4] = { x, y, width, height };
    return change(&conds, pose, parent, 0, 0, action, pose != 0, region);
}

/* Panel sets and marker formats. */
typedef struct { uint32_t pose; char *format, *payload_start; int count; } PanelSet;

static PanelSet panel_sets[MAX_ENTRIES];
static int panel_set_count;
static char *marker_formats[MAX_ENTRIES];
static int marker_format_count;

static int find_panel_set(uint32_t pose, const char *payload_start)
{
    for (int i = 0; i < panel_set_count; i++)
        if (panel_sets[i].pose == pose && (!payload_start || strcmp(panel_sets[i].payload_start, payload_start) == 0))
            return i;
    return -1;
}

int agapi_add_panel_set(uint32_t pose, const char *format, const char *payload_start, int count)
{
    if (!format || !*format || !payload_start || !*payload_start || count < 1) return 1;
    pthread_mutex_lock(&lock);
    int status = panel_set_count == MAX_ENTRIES;
    if (!status) panel_sets[panel_set_count++] = (PanelSet){ pose, strdup(format), strdup(payload_start), count };
    pthread_mutex_unlock(&lock);
    return status;
}

int agapi_remove_panel_set(uint32_t pose, const char *payload_start)
{
    pthread_mutex_lock(&lock);
    int i = payload_start ? find_panel_set(pose, payload_start) : -1;
    if (i >= 0) {
        free(panel_sets[i].format);
        free(panel_sets[i].payload_start);
        panel_sets[i] = panel_sets[--panel_set_count];
    }
    pthread_mutex_unlock(&lock);
    return i < 0;
}

static int find_marker_format(const char *format)
{
    for (int i = 0; i < marker_format_count; i++)
        if (strcmp(marker_formats[i], format) == 0)
            return i;
    return -1;
}

int agapi_add_marker_format(const char *format)
{
    if (!format || !*format) return 1;
    pthread_mutex_lock(&lock);
    int status = find_marker_format(format) >= 0 || marker_format_count == MAX_ENTRIES;
    if (!status) marker_formats[marker_format_count++] = strdup(format);
    pthread_mutex_unlock(&lock);
    return status;
}

int agapi_remove_marker_format(const char *format)
{
    pthread_mutex_lock(&lock);
    int i = format ? find_marker_format(format) : -1;
    if (i >= 0) {
        free(marker_formats[i]);
        marker_formats[i] = marker_formats[--marker_format_count];
    }
    pthread_mutex_unlock(&lock);
    return i < 0;
}

/* Settings. */
static uint32_t sensitivity, tracking = 1, filtering;
uint32_t multithreading; /* exported: the tests read what the plug-in sent */
static float filtering_factor, search_size_factor = 1;
static int downscale_factor = 1, planar_alternate_mode;
static uint32_t forced_mask[128], forced_enabled[128];
static float planar_keyframe_period[128];

#define SET(variable, value) do { pthread_mutex_lock(&lock); variable = value; pthread_mutex_unlock(&lock); } while (0)

int agapi_set_sensitivity(uint32_t value) { SET(sensitivity, value); return 0; }
int agapi_set_tracking(uint32_t enabled) { SET(tracking, enabled); return 0; }
int agapi_set_multithreading(uint32_t enable) { SET(multithreading, enable); return 0; }
int agapi_set_filtering(uint32_t enable) { SET(filtering, enable); return 0; }
void agapi_set_planar_alternate_mode(int enable) { SET(planar_alternate_mode, enable); }

int agapi_set_forced_orientations_mask(uint32_t pose, uint32_t mask, uint32_t enable)
{
    if (pose >= 128) return 1;
    pthread_mutex_lock(&lock);
    forced_mask[pose] = mask;
    forced_enabled[pose] = enable;
    pthread_mutex_unlock(&lock);
    return 0;
}

int agapi_set_filtering_factor(float factor)
{
    if (!(factor >= 0 && factor <= 1)) return 1;
    SET(filtering_factor, factor);
    return 0;
}

int agapi_set_search_size_factor(float factor)
{
    if (!(factor > 0)) return 1;
    SET(search_size_factor, factor);
    return 0;
}

int agapi_set_downscale_factor(int factor)
{
    if (factor < 1) return 1;
    SET(downscale_factor, factor);
    return 0;
}

int agapi_set_planar_keyframe_period(uint32_t pose, float period)
{
    if (pose >= 128 || !(period >= 0)) return 1;
    SET(planar_keyframe_period[pose], period);
    return 0;
}

/* The device profile database: product-profiles.json in the working folder, read at each call.
 * The text stays valid until the next call. */
const char *agapi_get_product_profiles(void)
{
    static char *text;
    pthread_mutex_lock(&lock);
    free(text);
    text = NULL;
    FILE *file = fopen("product-profiles.json", "rb");
    if (file) {
        fseek(file, 0, SEEK_END);
        long size = ftell(file);
        rewind(file);
        text = malloc(size + 1);
        text[fread(text, 1, size, file)] = 0;
        fclose(file);
    }
    pthread_mutex_unlock(&lock);
    return text ? text : "";
}

/* Detection. A frame is a label image: a pixel's value & 0x7F is a pose code (0 is background),
 * & 0x80 marks it pressed. All pixels of one code form one object. */
#define CODES 128
#define EVENT_PATH 1
#define EVENT_TRANSITION 2
#define EVENT_POSE 3

typedef struct { int present, pixels, pressed, minx, miny, maxx, maxy; Item item; } Object;

static Object previous[CODES];
static uint32_t next_uid = 1;

static const char *payload(uint32_t pose)
{
    int i = find_panel_set(pose, NULL);
    return i >= 0 ? panel_sets[i].payload_start : NULL;
}

static Rect3dF rect(float x, float y, float z, float width, float height)
{
    return (Rect3dF){ x, y, z, width, height, { 0, 1, 0, 0 } };
}

static void describe(Object *o, uint32_t code, const Frame *f)
{
    float w = o->maxx - o->minx + 1, h = o->maxy - o->miny + 1;
    float cx = o->minx + w / 2, cy = o->miny + h / 2;
    float shortest = f->width < f->height ? f->width : f->height;
    double angle = atan2(h, w) * 180 / M_PI;
    int band = angle < 22.5 ? 16 : angle >= 67.5 ? 18 : 20;
    Item *item = &o->item;
    Object *old = &previous[code];

    memset(item, 0, sizeof *item);
    item->pose = code;
    item->orientation = 1u << (band + (cx < f->width / 2.0f ? 0 : 1));
    if (tracking && old->present) {
        item->uid = old->item.uid;
        item->age_in_frames = old->item.age_in_frames + 1;
        item->entry_time = old->item.entry_time;
    } else {
        item->uid = next_uid++;
        item->age_in_frames = 1;
        item->entry_time = f->timestamp;
    }
    item->latest_time = f->timestamp;
    item->rel_image = rect(cx / shortest, cy / shortest, 0, w / shortest, h / shortest);
    double fx = f->LICC[0], fy = f->LICC[1];
    if (fx != 0 && fy != 0)
        item->abs_camera = rect((cx - f->LICC[2]) * 500 / fx, (cy - f->LICC[3]) * 500 / fy, -500, w * 500 / fx, h * 500 / fy);
    item->rel_area = rect(cx / f->width, cy / f->height, 0, w / f->width, h / f->height);
    item->strength = o->pixels / (w * h);
    item->property_flags = o->pressed ? 1 : 0;
}

/* A pose registration of the code holding the orientation bit, or an enabled forced mask of a
 * registered pose holding it. */
static int pose_registered(const Item *item)
{
    int registered = 0;
    for (int i = 0; i < poses.n; i++) {
        if (poses.e[i].key[0] != item->pose) continue;
        if (poses.e[i].key[1] & item->orientation) return 1;
        registered = 1;
    }
    return registered && forced_enabled[item->pose] && (forced_mask[item->pose] & item->orientation);
}

/* A cond registration whose parent's object is present with the child's centre in the region
 * links the child to it, its area relative to the parent's box. */
static int child_of_present_parent(Object *o, const Object *objects)
{
    for (int i = 0; i < conds.n; i++) {
        const Entry *e = &conds.e[i];
        if (e->key[0] != o->item.pose || e->key[1] >= CODES || !objects[e->key[1]].present) continue;
        const Object *parent = &objects[e->key[1]];
        float pw = parent->maxx - parent->minx + 1, ph = parent->maxy - parent->miny + 1;
        float w = o->maxx - o->minx + 1, h = o->maxy - o->miny + 1;
        float x = (o->minx + w / 2 - parent->minx) / pw, y = (o->miny + h / 2 - parent->miny) / ph;
        if (x < e->region[0] || x > e->region[0] + e->region[2] || y < e->region[1] || y > e->region[1] + e->region[3])
            continue;
        o->item.parent_uid = parent->item.uid;
        o->item.rel_area = rect(x, y, 0, w / pw, h / ph);
        return 1;
    }
    return 0;
}

static char *copy(const char *text)
{
    return text ? strdup(text) : NULL;
}

static Event *add_event(EventList *list, uint32_t type, const Item *item, const Item *old)
{
    Event *e = &list->data[list->total++];
    memset(e, 0, sizeof *e);
    e->type = type;
    e->item = *item;
    e->item.object_string = copy(payload(item->pose));
    if (old) {
        e->itemOld = *old;
        e->itemOld.object_string = copy(payload(old->pose));
    }
    return e;
}

int agapi_detect(const Frame *f, EventList *list)
{
    static Object current[CODES];
    memset(list, 0, sizeof *list);
    if (!f->data || (f->colorFormat != 0 && f->colorFormat != 1)) return 1;

    pthread_mutex_lock(&lock);
    memset(current, 0, sizeof current);
    int stride = f->stride ? f->stride : f->width;
    for (int y = 0; y < f->height; y++) {
        int row = f->origin & 1 ? f->height - 1 - y : y;
        for (int x = 0; x < f->width; x++) {
            uint8_t value = f->data[row * stride + (f->origin & 2 ? f->width - 1 - x : x)];
            Object *o = &current[value & 0x7F];
            if (!(value & 0x7F)) continue;
            if (!o->present) {
                o->present = 1;
                o->minx = o->maxx = x;
                o->miny = o->maxy = y;
            }
            o->pixels++;
            o->pressed |= value & 0x80;
            if (x < o->minx) o->minx = x;
            if (x > o->maxx) o->maxx = x;
            if (y > o->maxy) o->maxy = y;
        }
    }
    for (uint32_t code = 1; code < CODES; code++)
        if (current[code].present) describe(&current[code], code, f);

    list->data = malloc((CODES + transitions.n + paths.n) * sizeof(Event));
    for (uint32_t code = 1; code < CODES; code++) {
        Object *o = &current[code];
        if (o->present && (child_of_present_parent(o, current) || pose_registered(&o->item)))
            add_event(list, EVENT_POSE, &o->item, NULL);
    }
    list->totalPoses = list->total;

    for (int i = 0; i < transitions.n; i++) {
        const uint32_t *k = transitions.e[i].key;
        if (k[0] >= CODES || k[2] >= CODES) continue;
        const Object *in = &previous[k[0]], *out = &current[k[2]];
        if (in->present && (in->item.orientation & k[1]) && !current[k[0]].present && out->present && (out->item.orientation & k[3]))
            add_event(list, EVENT_TRANSITION, &out->item, &in->item);
    }
    list->totalTransitions = list->total - list->totalPoses;

    for (int i = 0; i < paths.n; i++) {
        const uint32_t *k = paths.e[i].key;
        if (k[0] >= CODES) continue;
        const Object *before = &previous[k[0]], *now = &current[k[0]];
        if (!before->present || !now->present || !(before->item.orientation & k[1]) || !(now->item.orientation & k[1])) continue;
        float dx = now->item.rel_image.x - before->item.rel_image.x, dy = now->item.rel_image.y - before->item.rel_image.y;
        if (dx == 0 && dy == 0) continue;
        Event *e = add_event(list, EVENT_PATH, &now->item, &before->item);
        e->path_type = k[2];
        e->path_motion[0] = dx;
        e->path_motion[1] = dy;
    }
    list->totalPaths = list->total - list->totalPoses - list->totalTransitions;

    memcpy(previous, current, sizeof previous);
    pthread_mutex_unlock(&lock);
    return 0;
}

void agapi_free_events(EventList *list)
{
    for (uint32_t i = 0; i < list->total; i++) {
        free(list->data[i].item.object_string);
        free(list->data[i].itemOld.object_string);
    }
    free(list->data);
    memset(list, 0, sizeof *list);
}
