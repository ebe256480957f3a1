/* Stand-in for the Perun engine (Perun.dll), built as libPerun.so so that PerunWrapper runs on
   machines without the engine. Plain: it draws nothing, keeps a little state (window, camera,
   scene objects with their properties, selection, file search) and answers each call from it.
   int calls return 0 on success and -1 on failure.
   Object text format, for level files and saved objects: a line "CLSID ID NAME" starts an object;
   each following line that begins with white space is one of its properties, "NAME CLSID VALUE",
   the value running to the end of the line. */
#include <dirent.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAXOBJ 128
#define MAXPROP 32
#define LEN 256

typedef struct { char name[LEN]; int clsid; char value[LEN]; } Prop;
typedef struct { int clsid, id; char name[LEN]; int count; Prop props[MAXPROP]; } Obj;

/* PTCLSID members from CLSID_UNDEFINED (-1) up, and PTFILESYSPATH members from 0 up, in lower
   case without their prefix; PFSP_ROOT is the data folder, the working directory. */
static const char *classes[] = { "undefined", "nomatter", "uinteger", "integer", "real", "bool",
    "objname", "cstring", "stlstring", "vector3", "vector4", "matrix3", "matrix4", "colorrgb",
    "colorrgba", "text", "mesh", "trigger", "material", "shader", "texture", "particle_system",
    "particle_emiter", "entity", "map", "sound", "trigger_function", "trigger_glyph",
    "trigger_action", "region" };
static const char *folders[] = { "notdefined", ".", "data", "bin", "savegame", "texture",
    "geometry", "anim", "mesh", "script", "music", "sfx", "entities", "maps", "maps_multi",
    "maps_single", "materials", "shaders", "particle_systems", "particle_emiters", "movie",
    "trigger", "triggerfunction", "triggerglyph", "region" };

enum { CLSID_OBJNAME = 5, CLSID_CSTRING = 6, CLSID_MESH = 15, CLSID_PARTICLE_SYSTEM = 20, CLSID_MAP = 23 };

static int window, viewports, count, selected = -1, current, node = -1;
static float position[3], lookAt[3] = { 0, 0, 1 }, sceneTime;
static Obj objects[MAXOBJ];
static DIR *search;

static int find(int clsid, const char *name)
{
    for (int i = 0; i < count; i++)
        if ((clsid == 0 || objects[i].clsid == clsid) && strcmp(objects[i].name, name) == 0)
            return i;
    return -1;
}

static Prop *propertyOf(Obj *o, const char *name)
{
    for (int i = 0; i < o->count; i++)
        if (strcmp(o->props[i].name, name) == 0)
            return &o->props[i];
    return 0;
}

static Prop *property(const char *name)
{
    return selected < 0 ? 0 : propertyOf(&objects[selected], name);
}

/* The selected object's property at index; null with nothing selected or out of range. */
static Prop *propertyAt(int index)
{
    return selected < 0 || index < 0 || index >= objects[selected].count ? 0 : &objects[selected].props[index];
}

static Prop *currentProperty(void)
{
    return propertyAt(current);
}

/* Copies a property's value into the caller's buffer; -1 without the property. */
static int copyValue(Prop *p, char *value)
{
    if (!p)
        return -1;
    strcpy(value, p->value);
    return 0;
}

static void selectObject(int i)
{
    selected = i;
    current = 0;
}

/* Splits a list value into its space-separated items, in copy. */
static int split(const char *value, char *copy, char **items)
{
    int n = 0;
    strcpy(copy, value);
    for (char *t = strtok(copy, " "); t; t = strtok(0, " "))
        items[n++] = t;
    return n;
}

static void join(Prop *p, char **items, int n)
{
    char value[LEN] = "";
    for (int i = 0; i < n; i++)
        snprintf(value + strlen(value), LEN - strlen(value), i ? " %s" : "%s", items[i]);
    strcpy(p->value, value);
}

/* Reads objects in the text format; the count, or -1 when the file can't be read. */
static int readObjects(const char *path, Obj *list, int max)
{
    char line[2 * LEN];
    int n = 0, at;
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    while (fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == ' ' || line[0] == '\t')
        {
            if (n == 0 || list[n - 1].count == MAXPROP)
                continue;
            Prop *p = &list[n - 1].props[list[n - 1].count];
            at = strlen(line);
            if (sscanf(line, "%255s %d %n", p->name, &p->clsid, &at) == 2)
            {
                snprintf(p->value, LEN, "%s", line + at);
                list[n - 1].count++;
            }
        }
        else if (n < max && sscanf(line, "%d %d %255s", &list[n].clsid, &list[n].id, list[n].name) == 3)
            list[n++].count = 0;
    }
    fclose(f);
    return n;
}

static Obj *addObject(int clsid, int id)
{
    if (count == MAXOBJ)
        return 0;
    Obj *o = &objects[count++];
    o->clsid = clsid;
    o->id = id;
    o->count = 0;
    return o;
}

int PerunEngineInit(int w, int fullScreen, int editMode)
{
    if (w == 0)
        return -1;
    window = w;
    return 0;
}

int PerunEngineCreateViewportWindow(const char *name, int type, int hWnd, int fullscreen, int *handle)
{
    if (!window)
        return -1;
    *handle = ++viewports;
    return 0;
}

int PerunEngineRelease(void)
{
    window = count = 0;
    node = -1;
    selectObject(-1);
    memset(position, 0, sizeof position);
    lookAt[0] = lookAt[1] = 0;
    lookAt[2] = 1;
    return 0;
}

int PerunEngineSceneUpdate(float t)
{
    sceneTime = t;
    return 0;
}

/* For tests only: the last time given to SceneUpdate. */
float PerunStandInSceneTime(void)
{
    return sceneTime;
}

int PerunEngineRender(int bl, void *unused) { return window ? 0 : -1; }
int PerunEngineShowMic(int bl) { return window ? 0 : -1; }
int PerunEngineUpdateViewportSize(void) { return window ? 0 : -1; }
int PerunEngineSetCursorPos(int x, int y) { return window ? 0 : -1; }
int PerunEngineClick(int x, int y, int modifier) { return window ? 0 : -1; }

int PerunEngineLoadLevel(const char *path)
{
    int n = readObjects(path, objects, MAXOBJ);
    if (n < 0)
        return -1;
    count = n;
    node = -1;
    selectObject(-1);
    return 0;
}

int PerunEngineLoadGeometry(const char *path)
{
    FILE *f = fopen(path, "r");
    Obj *o;
    if (!f)
        return -1;
    fclose(f);
    if (!(o = addObject(CLSID_MESH, 0)))
        return -1;
    const char *folder = strrchr(path, '/');
    snprintf(o->name, LEN, "%s", folder ? folder + 1 : path);
    char *extension = strrchr(o->name, '.');
    if (extension)
        *extension = 0;
    o->count = 1;
    strcpy(o->props[0].name, "File");
    o->props[0].clsid = CLSID_CSTRING;
    snprintf(o->props[0].value, LEN, "%s", path);
    return 0;
}

static void turn(float a)
{
    float x = lookAt[0] - position[0], z = lookAt[2] - position[2];
    lookAt[0] = position[0] + x * cosf(a) + z * sinf(a);
    lookAt[2] = position[2] + z * cosf(a) - x * sinf(a);
}

int PerunEngineCameraMove(int dir, float amount)
{
    int axis;
    switch (dir)
    {
    case 'w': axis = 1; break;
    case 's': axis = 1; amount = -amount; break;
    case 'd': axis = 0; break;
    case 'a': axis = 0; amount = -amount; break;
    case 't': axis = 2; break;
    case 'g': axis = 2; amount = -amount; break;
    case 'h': turn(amount); return 0;
    case 'f': turn(-amount); return 0;
    default: return -1;
    }
    position[axis] += amount;
    lookAt[axis] += amount;
    return 0;
}

static void stepNode(int forward)
{
    Prop *nodes[MAXOBJ];
    int n = 0;
    for (int i = 0; i < count; i++)
        if ((nodes[n] = propertyOf(&objects[i], "Position")))
            n++;
    if (n == 0)
        return;
    node = forward ? (node + 1) % n : ((node <= 0 ? n : node) - 1) % n;
    sscanf(nodes[node]->value, "%f %f %f", &lookAt[0], &lookAt[1], &lookAt[2]);
}

void PerunEngineLookAtNextNode(void) { stepNode(1); }
void PerunEngineLookAtPreviousNode(void) { stepNode(0); }

void PerunEngineGetCameraPositon(float *x, float *y, float *z)
{
    *x = position[0];
    *y = position[1];
    *z = position[2];
}

void PerunEngineGetCameraLookAt(float *x, float *y, float *z)
{
    *x = lookAt[0];
    *y = lookAt[1];
    *z = lookAt[2];
}

int PerunEngineWordToScreen(float *x, float *y)
{
    *x -= position[0];
    *y -= position[1];
    return 0;
}

float PerunEngineGetMapHeight(float x, float y)
{
    Prop *height;
    for (int i = 0; i < count; i++)
        if (objects[i].clsid == CLSID_MAP)
            return (height = propertyOf(&objects[i], "Height")) ? atof(height->value) : 0;
    return 0;
}

void PerunEngineSelectObject(int clsid, const char *name)
{
    selectObject(find(clsid, name));
}

void PerunEngineSelectChildObject(int clsid, const char *name)
{
    char copy[LEN], *items[LEN];
    int child = find(clsid, name);
    if (selected < 0 || child < 0)
        return;
    for (int i = 0; i < objects[selected].count; i++)
        for (int k = split(objects[selected].props[i].value, copy, items) - 1; k >= 0; k--)
            if (strcmp(items[k], name) == 0)
            {
                selectObject(child);
                return;
            }
}

int PerunEngineSelectSun(void)
{
    int sun = find(0, "Sun");
    if (sun < 0)
        return -1;
    selectObject(sun);
    return 0;
}

int PerunEngineGetSelectedObjectCLSID(void)
{
    return selected < 0 ? -1 : objects[selected].clsid;
}

int PerunEngineGetSelectedObjectName(char *name)
{
    if (selected < 0)
        return -1;
    strcpy(name, objects[selected].name);
    return 0;
}

int PerunEngineGetPropertyCount(int *n)
{
    if (selected < 0)
        return -1;
    *n = objects[selected].count;
    return 0;
}

int PerunEngineGetPropertyIndex(int *index)
{
    if (!currentProperty())
        return -1;
    *index = current;
    return 0;
}

int PerunEngineSetPropertyIndex(int index)
{
    if (!propertyAt(index))
        return -1;
    current = index;
    return 0;
}

int PerunEngineGetPropertyCLSID(int *clsid)
{
    Prop *p = currentProperty();
    if (!p)
        return -1;
    *clsid = p->clsid;
    return 0;
}

int PerunEngineGetPropertyName(char **name)
{
    Prop *p = currentProperty();
    if (!p)
        return -1;
    *name = p->name;
    return 0;
}

int PerunEngineGetPropertyValue(char **value)
{
    Prop *p = currentProperty();
    if (!p)
        return -1;
    *value = p->value;
    return 0;
}

int PerunEngineGetPropertyValueAsString(char *value)
{
    return copyValue(currentProperty(), value);
}

int PerunEngineGetPropertyValueByIndex(int index, char *value)
{
    return copyValue(propertyAt(index), value);
}

int PerunEngineGetPropertyValueByName(const char *name, char *value)
{
    return copyValue(property(name), value);
}

int PerunEngineSetPropertyValue(const char *value)
{
    Prop *p = currentProperty();
    if (!p)
        return -1;
    snprintf(p->value, LEN, "%s", value);
    return 0;
}

int PerunEngineCreateObject(int clsid, int optionalID, char *name)
{
    Obj *o = addObject(clsid, optionalID);
    if (!o)
        return -1;
    sprintf(o->name, "Object%d", count);
    strcpy(name, o->name);
    return 0;
}

int PerunEngineGetObjectInfo(int clsid, int no, int *optionalID, char **name)
{
    for (int i = 0; i < count; i++)
        if ((clsid == 0 || objects[i].clsid == clsid) && no-- == 0)
        {
            *optionalID = objects[i].id;
            *name = objects[i].name;
            return 1;
        }
    return 0;
}

int PerunEngineInsertObject(const char *propName, const char *objName, char *newName)
{
    Prop *p = property(propName);
    char value[LEN];
    if (selected < 0)
        return -1;
    if (!p)
    {
        if (objects[selected].count == MAXPROP)
            return -1;
        p = &objects[selected].props[objects[selected].count++];
        snprintf(p->name, LEN, "%s", propName);
        p->clsid = CLSID_OBJNAME;
        p->value[0] = 0;
    }
    snprintf(value, LEN, p->value[0] ? "%s %s" : "%s%s", p->value, objName);
    strcpy(p->value, value);
    strcpy(newName, objName);
    return 0;
}

int PerunEngineRemoveObject(const char *propName, const char *objName)
{
    Prop *p = property(propName);
    char copy[LEN], *items[LEN];
    if (!p)
        return -1;
    int n = split(p->value, copy, items);
    for (int k = 0; k < n; k++)
        if (strcmp(items[k], objName) == 0)
        {
            memmove(&items[k], &items[k + 1], (n - k - 1) * sizeof items[0]);
            join(p, items, n - 1);
            return 0;
        }
    return -1;
}

int PerunEngineSwap(const char *name, int idx1, int idx2)
{
    Prop *p = property(name);
    char copy[LEN], *items[LEN], *item;
    if (!p)
        return -1;
    int n = split(p->value, copy, items);
    if (idx1 < 0 || idx2 < 0 || idx1 >= n || idx2 >= n)
        return -1;
    item = items[idx1];
    items[idx1] = items[idx2];
    items[idx2] = item;
    join(p, items, n);
    return 0;
}

void PerunEngineGetObjectsFileExtension(int clsid, char *fileExt)
{
    sprintf(fileExt, ".%s", clsid >= -1 && clsid + 1 < (int)(sizeof classes / sizeof *classes) ? classes[clsid + 1] : "");
}

static void objectFile(int clsid, const char *name, char *file)
{
    char ext[LEN];
    PerunEngineGetObjectsFileExtension(clsid, ext);
    snprintf(file, 2 * LEN, "%s%s", name, ext);
}

int PerunEngineSaveObject(int clsid, const char *name)
{
    char file[2 * LEN];
    int i = find(clsid, name);
    FILE *f;
    objectFile(clsid, name, file);
    if (i < 0 || !(f = fopen(file, "w")))
        return -1;
    fprintf(f, "%d %d %s\n", objects[i].clsid, objects[i].id, objects[i].name);
    for (int k = 0; k < objects[i].count; k++)
        fprintf(f, "\t%s %d %s\n", objects[i].props[k].name, objects[i].props[k].clsid, objects[i].props[k].value);
    fclose(f);
    return 0;
}

void PerunEngineGetObject(int clsid, const char *name)
{
    char file[2 * LEN];
    static Obj saved;
    int i = find(clsid, name);
    objectFile(clsid, name, file);
    if (i >= 0 && readObjects(file, &saved, 1) == 1)
        objects[i] = saved;
}

static int nextFile(char *path)
{
    struct dirent *e;
    while (search && (e = readdir(search)))
        if (e->d_type == DT_REG)
        {
            strcpy(path, e->d_name);
            return 0;
        }
    return -1;
}

int PerunEngineCloseFileFind(void)
{
    if (search)
        closedir(search);
    search = 0;
    return 0;
}

int PerunEngineGetFirstFile(int fsp, char *path)
{
    PerunEngineCloseFileFind();
    if (fsp < 0 || fsp >= (int)(sizeof folders / sizeof *folders) || !(search = opendir(folders[fsp])))
        return -1;
    return nextFile(path);
}

int PerunEngineGetNextFile(char *path)
{
    return nextFile(path);
}

int PerunEnginePlayParticleSystem(void)
{
    return selected >= 0 && objects[selected].clsid == CLSID_PARTICLE_SYSTEM;
}
