/* Stand-in DirectShow camera for MarkStudio on Linux: libole32.so, which Mono loads in place of
 * ole32.dll. It serves only the COM objects and calls of DirectShowCamera.cs: the system device
 * enumerator listing the video capture devices named in camera.devices of standin.conf (comma
 * separated, empty for no camera), each device's moniker, property bag (FriendlyName) and source
 * filter (camera.width x camera.height video), the filter graph with its video window and media
 * control, and the capture graph builder. Each object keeps its own state: the filters added, the
 * stream rendered, the window's owner, style, visibility and position, running or stopped. As a
 * renderer it draws nothing. An interface pointer points at a Face: the vtable pointer first
 * (IUnknown's three slots, then the interface's) and then the object it belongs to. */
#include "standin.h"
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
/* A VARIANT: the type first, the value at offset 8 on 32- and 64-bit machines alike. */
typedef struct { uint16_t type, reserved[3]; void *value, *more; } Variant;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define CLASS_NOT_REGISTERED ((HRESULT)0x80040154)
#define VARIANT_STRING 8

#define IID_UNKNOWN "00000000-0000-0000-c000-000000000046"
#define IID_BIND_CONTEXT "0000000e-0000-0000-c000-000000000046"
#define IID_MONIKER "0000000f-0000-0000-c000-000000000046"
#define IID_ENUM_MONIKER "00000102-0000-0000-c000-000000000046"
#define IID_CREATE_DEV_ENUM "29840822-5b84-11d0-bd3b-00a0c911ce86"
#define IID_PROPERTY_BAG "55272a00-42cb-11ce-8135-00aa004bb851"
#define IID_BASE_FILTER "56a86895-0ad4-11ce-b03a-0020af0ba770"
#define IID_GRAPH_BUILDER "56a868a9-0ad4-11ce-b03a-0020af0ba770"
#define IID_VIDEO_WINDOW "56a868b4-0ad4-11ce-b03a-0020af0ba770"
#define IID_MEDIA_CONTROL "56a868b1-0ad4-11ce-b03a-0020af0ba770"
#define IID_CAPTURE_GRAPH_BUILDER "93e5a4e0-2d50-11d2-abfa-00a0c9c6e38d"
#define CLSID_DEVICE_ENUMERATOR "62be5d10-60eb-11d0-bd3b-00a0c911ce86"
#define CLSID_FILTER_GRAPH "e436ebb3-524f-11ce-9f53-0020af0ba770"
#define CLSID_CAPTURE_GRAPH_BUILDER "bf87b6e1-8c27-11d0-b3f0-00aa003761c5"
#define VIDEO_INPUT_CATEGORY "860bb310-5d01-11d0-bd3b-00a0c911ce86"
#define PREVIEW_PIN_CATEGORY "fb6c4282-0353-11d1-905f-0000c0cc16ba"
#define VIDEO_MEDIA_TYPE "73646976-0000-0010-8000-00aa00389b71"

#define MAX_DEVICES 8
#define MAX_FILTERS 4
#define NAME_SIZE 96

typedef struct Object Object;
typedef struct { void *const *vtable; Object *self; } Face;
struct Object {
    long refs;
    const char *const *iids; /* the interface each face answers for; the first also for IUnknown */
    void (*destroy)(Object *);
    Face faces[3];
};

typedef struct { Object base; } BindContext;
typedef struct { Object base; } DeviceEnumerator;
typedef struct { Object base; int count, next; char names[MAX_DEVICES][NAME_SIZE]; } MonikerList;
typedef struct { Object base; char name[NAME_SIZE]; } Moniker;
typedef struct { Object base; char name[NAME_SIZE]; } PropertyBag;
typedef struct Graph Graph;
typedef struct { Object base; char name[NAME_SIZE]; int width, height; Graph *graph; } Filter;
struct Graph {
    Object base;
    Filter *filters[MAX_FILTERS];
    int filter_count;
    int rendered; /* a video renderer is connected, so the video window exists */
    intptr_t owner;
    int style, visible, left, top, width, height;
    int running;
};
typedef struct { Object base; Graph *graph; } Builder;

static int same(const GUID *guid, const char *text)
{
    char formatted[40];
    if (!guid)
        return 0;
    snprintf(formatted, sizeof formatted, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x",
        guid->data1, guid->data2, guid->data3, guid->data4[0], guid->data4[1], guid->data4[2],
        guid->data4[3], guid->data4[4], guid->data4[5], guid->data4[6], guid->data4[7]);
    return strcasecmp(formatted, text) == 0;
}

static uint32_t add_ref(Face *face)
{
    return (uint32_t)__atomic_add_fetch(&face->self->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t release(Face *face)
{
    Object *self = face->self;
    long refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) {
        if (self->destroy)
            self->destroy(self);
        free(self);
    }
    return (uint32_t)refs;
}

static HRESULT query(Face *face, const GUID *iid, void **out)
{
    Object *self = face->self;
    if (!out)
        return E_POINTER;
    *out = NULL;
    for (int i = 0; self->iids[i]; i++)
        if (same(iid, self->iids[i]) || (i == 0 && same(iid, IID_UNKNOWN))) {
            *out = &self->faces[i];
            add_ref(face);
            return S_OK;
        }
    return E_NOINTERFACE;
}

/* Fills the slots of members nobody calls. */
static HRESULT unused(void)
{
    return E_NOTIMPL;
}

static void *create(size_t size, const char *const *iids, void *const *const *vtables,
    void (*destroy)(Object *))
{
    Object *self = calloc(1, size);
    if (!self)
        return NULL;
    self->refs = 1;
    self->iids = iids;
    self->destroy = destroy;
    for (int i = 0; iids[i]; i++) {
        self->faces[i].vtable = vtables[i];
        self->faces[i].self = self;
    }
    return self;
}

#define UNKNOWN_SLOTS [0] = (void *)query, [1] = (void *)add_ref, [2] = (void *)release

/* Bind context: carries no state of its own here. */
static const char *const bind_context_iids[] = { IID_BIND_CONTEXT, NULL };
static void *const bind_context_vtable[13] = { UNKNOWN_SLOTS, [3 ... 12] = (void *)unused };
static void *const *const bind_context_vtables[] = { bind_context_vtable };

/* Property bag of one device. */
static int wide_equals(const WCHAR *wide, const char *text)
{
    while (wide && *text && *wide == (unsigned char)*text)
        wide++, text++;
    return wide && *wide == 0 && *text == 0;
}

/* A BSTR: UTF-16 text after its byte length, allocated as Mono frees one on Linux. */
static WCHAR *new_bstr(const char *text)
{
    size_t in_left = strlen(text), out_left = 2 * in_left;
    uint32_t *block = malloc(4 + out_left + 2);
    if (!block)
        return NULL;
    char *in = (char *)text, *out = (char *)(block + 1);
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    if (convert != (iconv_t)-1) {
        iconv(convert, &in, &in_left, &out, &out_left);
        iconv_close(convert);
    }
    block[0] = (uint32_t)(out - (char *)(block + 1));
    out[0] = out[1] = 0;
    return (WCHAR *)(block + 1);
}

static HRESULT property_bag_read(Face *face, const WCHAR *property, Variant *value, Face *log)
{
    PropertyBag *bag = (PropertyBag *)face->self;
    (void)log;
    if (!value)
        return E_POINTER;
    if (!wide_equals(property, "FriendlyName"))
        return E_INVALIDARG;
    WCHAR *text = new_bstr(bag->name);
    if (!text)
        return E_OUTOFMEMORY;
    value->type = VARIANT_STRING;
    value->value = text;
    return S_OK;
}

static const char *const property_bag_iids[] = { IID_PROPERTY_BAG, NULL };
static void *const property_bag_vtable[] = { UNKNOWN_SLOTS, (void *)property_bag_read, (void *)unused };
static void *const *const property_bag_vtables[] = { property_bag_vtable };

/* Source filter of one device: a video output of the configured size. */
static const char *const filter_iids[] = { IID_BASE_FILTER, NULL };
static void *const filter_vtable[] = { UNKNOWN_SLOTS };
static void *const *const filter_vtables[] = { filter_vtable };

/* Moniker of one device. */
static HRESULT moniker_bind_to_object(Face *face, Face *context, Face *left, const GUID *iid,
    void **out)
{
    Moniker *moniker = (Moniker *)face->self;
    (void)context, (void)left;
    *out = NULL;
    if (!same(iid, IID_BASE_FILTER))
        return E_NOINTERFACE;
    Filter *filter = create(sizeof *filter, filter_iids, filter_vtables, NULL);
    if (!filter)
        return E_OUTOFMEMORY;
    snprintf(filter->name, sizeof filter->name, "%s", moniker->name);
    filter->width = (int)standin_get_long("camera.width", 640);
    filter->height = (int)standin_get_long("camera.height", 480);
    *out = &filter->base.faces[0];
    return S_OK;
}

static HRESULT moniker_bind_to_storage(Face *face, Face *context, Face *left, const GUID *iid,
    void **out)
{
    Moniker *moniker = (Moniker *)face->self;
    (void)context, (void)left;
    *out = NULL;
    if (!same(iid, IID_PROPERTY_BAG))
        return E_NOINTERFACE;
    PropertyBag *bag = create(sizeof *bag, property_bag_iids, property_bag_vtables, NULL);
    if (!bag)
        return E_OUTOFMEMORY;
    snprintf(bag->name, sizeof bag->name, "%s", moniker->name);
    *out = &bag->base.faces[0];
    return S_OK;
}

/* Slots: IPersist's one and IPersistStream's four come before BindToObject and BindToStorage. */
static const char *const moniker_iids[] = { IID_MONIKER, NULL };
static void *const moniker_vtable[23] = {
    UNKNOWN_SLOTS, [3 ... 22] = (void *)unused,
    [8] = (void *)moniker_bind_to_object, [9] = (void *)moniker_bind_to_storage,
};
static void *const *const moniker_vtables[] = { moniker_vtable };

/* Enumeration of the devices listed when it was made. */
static HRESULT moniker_list_next(Face *face, uint32_t wanted, Face **monikers, uint32_t *fetched)
{
    MonikerList *list = (MonikerList *)face->self;
    uint32_t given = 0;
    while (given < wanted && list->next < list->count) {
        Moniker *moniker = create(sizeof *moniker, moniker_iids, moniker_vtables, NULL);
        if (!moniker)
            break;
        snprintf(moniker->name, sizeof moniker->name, "%s", list->names[list->next++]);
        monikers[given++] = &moniker->base.faces[0];
    }
    if (fetched)
        *fetched = given;
    return given == wanted ? S_OK : S_FALSE;
}

static const char *const moniker_list_iids[] = { IID_ENUM_MONIKER, NULL };
static void *const moniker_list_vtable[] = {
    UNKNOWN_SLOTS, (void *)moniker_list_next, (void *)unused, (void *)unused, (void *)unused,
};
static void *const *const moniker_list_vtables[] = { moniker_list_vtable };

/* System device enumerator: the video input category holds the configured devices. */
static HRESULT create_class_enumerator(Face *face, const GUID *category, Face **out, uint32_t flags)
{
    (void)face, (void)flags;
    *out = NULL;
    if (!same(category, VIDEO_INPUT_CATEGORY))
        return S_FALSE;
    MonikerList *list = create(sizeof *list, moniker_list_iids, moniker_list_vtables, NULL);
    if (!list)
        return E_OUTOFMEMORY;
    char devices[256], *rest = NULL;
    snprintf(devices, sizeof devices, "%s", standin_get("camera.devices", "USB Camera"));
    for (char *name = strtok_r(devices, ",", &rest); name && list->count < MAX_DEVICES;
         name = strtok_r(NULL, ",", &rest)) {
        name += strspn(name, " ");
        if (*name)
            snprintf(list->names[list->count++], NAME_SIZE, "%s", name);
    }
    if (list->count == 0) {
        /* An empty category gives a success code and no enumerator. */
        release(&list->base.faces[0]);
        return S_FALSE;
    }
    *out = &list->base.faces[0];
    return S_OK;
}

static const char *const device_enumerator_iids[] = { IID_CREATE_DEV_ENUM, NULL };
static void *const device_enumerator_vtable[] = { UNKNOWN_SLOTS, (void *)create_class_enumerator };
static void *const *const device_enumerator_vtables[] = { device_enumerator_vtable };

/* Filter graph: holds the added filters; its video window and media control are its other faces. */
static Graph *graph_of(Face *face)
{
    return (Graph *)face->self;
}

static HRESULT graph_add_filter(Face *face, Face *source, const WCHAR *name)
{
    Graph *graph = graph_of(face);
    (void)name;
    if (!source)
        return E_POINTER;
    Filter *filter = (Filter *)source->self;
    if (filter->graph)
        return E_INVALIDARG;
    if (graph->filter_count == MAX_FILTERS)
        return E_OUTOFMEMORY;
    add_ref(source);
    filter->graph = graph;
    graph->filters[graph->filter_count++] = filter;
    return S_OK;
}

static void graph_destroy(Object *self)
{
    Graph *graph = (Graph *)self;
    for (int i = 0; i < graph->filter_count; i++) {
        graph->filters[i]->graph = NULL;
        release(&graph->filters[i]->base.faces[0]);
    }
}

/* The video window exists once a stream is rendered; before that it has no interface to answer. */
static HRESULT window_put_style(Face *face, int value)
{
    Graph *graph = graph_of(face);
    if (!graph->rendered)
        return E_NOINTERFACE;
    graph->style = value;
    return S_OK;
}

static HRESULT window_put_visible(Face *face, int value)
{
    Graph *graph = graph_of(face);
    if (!graph->rendered)
        return E_NOINTERFACE;
    graph->visible = value != 0;
    return S_OK;
}

static HRESULT window_read(Face *face, int *value, const int *field)
{
    if (!graph_of(face)->rendered)
        return E_NOINTERFACE;
    if (!value)
        return E_POINTER;
    *value = *field;
    return S_OK;
}

static HRESULT window_get_left(Face *face, int *value) { return window_read(face, value, &graph_of(face)->left); }
static HRESULT window_get_top(Face *face, int *value) { return window_read(face, value, &graph_of(face)->top); }
static HRESULT window_get_width(Face *face, int *value) { return window_read(face, value, &graph_of(face)->width); }
static HRESULT window_get_height(Face *face, int *value) { return window_read(face, value, &graph_of(face)->height); }

static HRESULT window_put_owner(Face *face, intptr_t owner)
{
    Graph *graph = graph_of(face);
    if (!graph->rendered)
        return E_NOINTERFACE;
    graph->owner = owner;
    return S_OK;
}

static HRESULT window_set_position(Face *face, int left, int top, int width, int height)
{
    Graph *graph = graph_of(face);
    if (!graph->rendered)
        return E_NOINTERFACE;
    if (width <= 0 || height <= 0)
        return E_INVALIDARG;
    graph->left = left, graph->top = top, graph->width = width, graph->height = height;
    return S_OK;
}

static HRESULT control_run(Face *face)
{
    graph_of(face)->running = 1;
    return S_OK;
}

static HRESULT control_stop(Face *face)
{
    graph_of(face)->running = 0;
    return S_OK;
}

/* A dual interface: IDispatch's four slots follow IUnknown's, then the members from slot 7. */
enum { WINDOW_STYLE = 9, VISIBLE = 19, LEFT = 22, WIDTH = 24, TOP = 26, HEIGHT = 28, OWNER = 29,
    POSITION = 39 };
static const char *const graph_iids[] = { IID_GRAPH_BUILDER, IID_VIDEO_WINDOW, IID_MEDIA_CONTROL, NULL };
static void *const graph_builder_vtable[] = { UNKNOWN_SLOTS, (void *)graph_add_filter };
static void *const window_vtable[POSITION + 1] = {
    UNKNOWN_SLOTS, [3 ... POSITION] = (void *)unused,
    [WINDOW_STYLE] = (void *)window_put_style, [VISIBLE] = (void *)window_put_visible,
    [LEFT] = (void *)window_get_left, [WIDTH] = (void *)window_get_width,
    [TOP] = (void *)window_get_top, [HEIGHT] = (void *)window_get_height,
    [OWNER] = (void *)window_put_owner, [POSITION] = (void *)window_set_position,
};
static void *const control_vtable[] = {
    UNKNOWN_SLOTS, (void *)unused, (void *)unused, (void *)unused, (void *)unused,
    (void *)control_run, (void *)unused, (void *)control_stop,
};
static void *const *const graph_vtables[] = { graph_builder_vtable, window_vtable, control_vtable };

/* Capture graph builder: renders a source filter's preview stream in its graph. */
static HRESULT builder_set_filtergraph(Face *face, Face *graph)
{
    Builder *builder = (Builder *)face->self;
    if (!graph)
        return E_POINTER;
    if (builder->graph)
        return E_UNEXPECTED;
    add_ref(graph);
    builder->graph = graph_of(graph);
    return S_OK;
}

static HRESULT builder_render_stream(Face *face, const GUID *category, const GUID *type,
    Face *source, Face *intermediate, Face *renderer)
{
    Builder *builder = (Builder *)face->self;
    (void)intermediate, (void)renderer;
    if (!builder->graph)
        return E_UNEXPECTED;
    if (!source)
        return E_POINTER;
    Filter *filter = (Filter *)source->self;
    if (filter->graph != builder->graph)
        return E_INVALIDARG;
    /* The device has one output pin: preview, of video. */
    if ((category && !same(category, PREVIEW_PIN_CATEGORY)) || (type && !same(type, VIDEO_MEDIA_TYPE)))
        return E_FAIL;
    Graph *graph = builder->graph;
    graph->rendered = 1;
    graph->left = graph->top = 0;
    graph->width = filter->width;
    graph->height = filter->height;
    return S_OK;
}

static void builder_destroy(Object *self)
{
    Builder *builder = (Builder *)self;
    if (builder->graph)
        release(&builder->graph->base.faces[0]);
}

static const char *const builder_iids[] = { IID_CAPTURE_GRAPH_BUILDER, NULL };
static void *const builder_vtable[] = {
    UNKNOWN_SLOTS, (void *)builder_set_filtergraph, (void *)unused, (void *)unused, (void *)unused,
    (void *)builder_render_stream,
};
static void *const *const builder_vtables[] = { builder_vtable };

HRESULT CreateBindCtx(uint32_t reserved, Face **out)
{
    (void)reserved;
    if (!out)
        return E_POINTER;
    BindContext *context = create(sizeof *context, bind_context_iids, bind_context_vtables, NULL);
    *out = context ? &context->base.faces[0] : NULL;
    return context ? S_OK : E_OUTOFMEMORY;
}

HRESULT CoCreateInstance(const GUID *clsid, Face *outer, uint32_t context, const GUID *iid, void **out)
{
    Object *made;
    (void)outer, (void)context;
    if (!out)
        return E_POINTER;
    *out = NULL;
    if (same(clsid, CLSID_DEVICE_ENUMERATOR))
        made = create(sizeof(DeviceEnumerator), device_enumerator_iids, device_enumerator_vtables, NULL);
    else if (same(clsid, CLSID_FILTER_GRAPH))
        made = create(sizeof(Graph), graph_iids, graph_vtables, graph_destroy);
    else if (same(clsid, CLSID_CAPTURE_GRAPH_BUILDER))
        made = create(sizeof(Builder), builder_iids, builder_vtables, builder_destroy);
    else
        return CLASS_NOT_REGISTERED;
    if (!made)
        return E_OUTOFMEMORY;
    HRESULT status = query(&made->faces[0], iid, out);
    release(&made->faces[0]);
    return status;
}
