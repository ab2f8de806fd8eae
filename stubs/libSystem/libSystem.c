/*
 * Stand-in for the Apple System Log (ASL) calls and the open/close calls of macOS's C library
 * (libSystem), for running the macOS log wrapper elsewhere. A client writes each message that
 * passes its filter to the files added to it, in the format asked for, and keeps the keys it is
 * given. open takes macOS's flag values.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define MAX_KEYS 64
#define MAX_FILES 32
#define FILTER_ALL 0xff
#define FILTER_UPTO_NOTICE 0x3f

typedef struct {
    int count;
    char *keys[MAX_KEYS];
    char *values[MAX_KEYS];
} store;

typedef struct {
    int fd;
    int filter;
    int encoding;
    char *message_format;
    char *time_format;
} output;

typedef struct {
    int is_client;
    store keys;
    int filter;
    int count;
    output files[MAX_FILES];
} object;

static const char *level_names[] = { "Emergency", "Alert", "Critical", "Error", "Warning", "Notice", "Info", "Debug" };

static object *default_client;

static void store_set(store *s, const char *key, const char *value)
{
    for (int i = 0; i < s->count; i++) {
        if (strcmp(s->keys[i], key) == 0) {
            free(s->values[i]);
            s->values[i] = strdup(value ? value : "");
            return;
        }
    }
    if (s->count < MAX_KEYS) {
        s->keys[s->count] = strdup(key);
        s->values[s->count++] = strdup(value ? value : "");
    }
}

static const char *store_get(const store *s, const char *key)
{
    for (int i = 0; s && i < s->count; i++) {
        if (strcmp(s->keys[i], key) == 0) {
            return s->values[i];
        }
    }
    return NULL;
}

static object *new_client(const char *ident, const char *facility, int filter)
{
    object *client = calloc(1, sizeof(object));
    client->is_client = 1;
    client->filter = filter;
    store_set(&client->keys, "Sender", ident ? ident : program_invocation_short_name);
    store_set(&client->keys, "Facility", facility ? facility : "user");
    return client;
}

static object *client_or_default(object *client)
{
    if (client == NULL) {
        if (default_client == NULL) {
            default_client = new_client(NULL, NULL, FILTER_UPTO_NOTICE);
        }
        client = default_client;
    }
    return client;
}

int open(const char *path, int mac_flags, ...)
{
    int flags = mac_flags & 3;
    if (mac_flags & 0x0008) flags |= O_APPEND;
    if (mac_flags & 0x0200) flags |= O_CREAT;
    if (mac_flags & 0x0400) flags |= O_TRUNC;
    if (mac_flags & 0x0800) flags |= O_EXCL;
    va_list args;
    va_start(args, mac_flags);
    int mode = (mac_flags & 0x0200) ? va_arg(args, int) : 0;
    va_end(args);
    return openat(AT_FDCWD, path, flags, mode);
}

int close(int fd)
{
    return (int) syscall(SYS_close, fd);
}

void *asl_open(const char *ident, const char *facility, unsigned int opts)
{
    object *client = new_client(ident, facility, FILTER_UPTO_NOTICE);
    if (opts & 0x01) {
        client->files[client->count++] = (output) { 2, FILTER_ALL, 1, strdup("std"), strdup("lcl") };
    }
    return client;
}

/* A client's files are a set: adding a file again replaces its settings. */
int asl_add_output_file(void *obj, int fd, const char *message_format, const char *time_format, int filter, int encoding)
{
    object *client = client_or_default(obj);
    int i = 0;
    while (i < client->count && client->files[i].fd != fd) {
        i++;
    }
    if (fd < 0 || i >= MAX_FILES) {
        errno = EINVAL;
        return -1;
    }
    if (i < client->count) {
        free(client->files[i].message_format);
        free(client->files[i].time_format);
    } else {
        client->count++;
    }
    client->files[i] = (output) { fd, filter, encoding, strdup(message_format ? message_format : "std"),
                                  strdup(time_format ? time_format : "lcl") };
    return 0;
}

int asl_add_log_file(void *obj, int fd)
{
    return asl_add_output_file(obj, fd, "std", "lcl", FILTER_ALL, 1);
}

void *asl_open_from_file(int fd, const char *ident, const char *facility)
{
    object *client = new_client(ident, facility, FILTER_ALL);
    asl_add_log_file(client, fd);
    return client;
}

void *asl_open_path(const char *path, unsigned int opts)
{
    int flags = (opts & 0x01) ? O_RDWR | O_APPEND : O_RDONLY;
    if (opts & 0x02) flags |= O_CREAT;
    int fd = openat(AT_FDCWD, path, flags, 0644);
    if (fd < 0) {
        return NULL;
    }
    object *client = new_client(NULL, NULL, FILTER_ALL);
    asl_add_log_file(client, fd);
    return client;
}

int asl_remove_log_file(void *obj, int fd)
{
    object *client = client_or_default(obj);
    for (int i = 0; i < client->count; i++) {
        if (client->files[i].fd == fd) {
            free(client->files[i].message_format);
            free(client->files[i].time_format);
            client->files[i] = client->files[--client->count];
            return 0;
        }
    }
    return -1;
}

/* Returns the file's previous filter, or -1 when the file was not added. */
int asl_set_output_file_filter(void *obj, int fd, int filter)
{
    object *client = client_or_default(obj);
    for (int i = 0; i < client->count; i++) {
        if (client->files[i].fd == fd) {
            int previous = client->files[i].filter;
            client->files[i].filter = filter;
            return previous;
        }
    }
    return -1;
}

int asl_set_filter(void *obj, int filter)
{
    object *client = client_or_default(obj);
    int previous = client->filter;
    client->filter = filter;
    return previous;
}

void *asl_new(unsigned int type)
{
    (void) type;
    return calloc(1, sizeof(object));
}

int asl_set(void *obj, const char *key, const char *value)
{
    if (key == NULL) {
        return -1;
    }
    store_set(&client_or_default(obj)->keys, key, value);
    return 0;
}

const char *asl_get(void *obj, const char *key)
{
    return store_get(&client_or_default(obj)->keys, key);
}

static void write_text(int fd, const char *text, int encoding)
{
    for (const char *c = text; *c; c++) {
        if (encoding == 1 && *c == '\n') {
            dprintf(fd, "\\n");
        } else {
            dprintf(fd, "%c", *c);
        }
    }
}

/* Writes the message to each file of the client whose filter takes its level. */
static int deliver(object *client, const object *msg, int level, const char *text)
{
    if (level < 0 || level > 7 || !(client->filter & (1 << level))) {
        return 0;
    }
    time_t now = time(NULL);
    char host[256] = "localhost";
    gethostname(host, sizeof host);
    const char *sender = store_get(msg ? &msg->keys : NULL, "Sender");
    sender = sender ? sender : store_get(&client->keys, "Sender");
    for (int i = 0; i < client->count; i++) {
        output *file = &client->files[i];
        if (!(file->filter & (1 << level))) {
            continue;
        }
        char stamp[64];
        if (strcmp(file->time_format, "sec") == 0) {
            snprintf(stamp, sizeof stamp, "%lld", (long long) now);
        } else {
            struct tm tm;
            if (strcmp(file->time_format, "utc") == 0) gmtime_r(&now, &tm); else localtime_r(&now, &tm);
            strftime(stamp, sizeof stamp, "%b %e %H:%M:%S", &tm);
        }
        if (strcmp(file->message_format, "msg") == 0) {
            write_text(file->fd, text, file->encoding);
        } else if (strcmp(file->message_format, "raw") == 0) {
            dprintf(file->fd, "[Time %s] [Level %d] [Sender %s]", stamp, level, sender);
            for (int k = 0; msg && k < msg->keys.count; k++) {
                dprintf(file->fd, " [%s %s]", msg->keys.keys[k], msg->keys.values[k]);
            }
            dprintf(file->fd, " [Message ");
            write_text(file->fd, text, file->encoding);
            dprintf(file->fd, "]");
        } else if (strcmp(file->message_format, "bsd") == 0) {
            dprintf(file->fd, "%s %s %s[%d]: ", stamp, host, sender, getpid());
            write_text(file->fd, text, file->encoding);
        } else {
            dprintf(file->fd, "%s %s %s[%d] <%s>: ", stamp, host, sender, getpid(), level_names[level]);
            write_text(file->fd, text, file->encoding);
        }
        dprintf(file->fd, "\n");
    }
    return 0;
}

int asl_vlog(void *obj, void *msg, int level, const char *format, va_list args)
{
    char *text;
    if (vasprintf(&text, format, args) < 0) {
        return -1;
    }
    int result = deliver(client_or_default(obj), msg, level, text);
    free(text);
    return result;
}

int asl_log(void *obj, void *msg, int level, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int result = asl_vlog(obj, msg, level, format, args);
    va_end(args);
    return result;
}

int asl_log_message(int level, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int result = asl_vlog(NULL, NULL, level, format, args);
    va_end(args);
    return result;
}

/* Sends a message by its "Level" and "Message" keys. */
int asl_send(void *obj, void *msg)
{
    if (msg == NULL) {
        return -1;
    }
    const char *level = store_get(&((object *) msg)->keys, "Level");
    const char *text = store_get(&((object *) msg)->keys, "Message");
    return deliver(client_or_default(obj), msg, level ? atoi(level) : 5, text ? text : "");
}

static void free_object(object *obj)
{
    for (int i = 0; i < obj->keys.count; i++) {
        free(obj->keys.keys[i]);
        free(obj->keys.values[i]);
    }
    for (int i = 0; i < obj->count; i++) {
        free(obj->files[i].message_format);
        free(obj->files[i].time_format);
    }
    free(obj);
}

void asl_free(void *obj)
{
    if (obj != NULL) {
        free_object(obj);
    }
}

void asl_close(void *obj)
{
    if (obj != NULL && obj != default_client) {
        free_object(obj);
    }
}
