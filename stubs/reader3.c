/*
 * Stand-in for the maker's native comms library "reader3" and for the EPDs behind its reader;
 * neither can be had here. It simulates a reader on any port name holding the EPDs that
 * READER3_STUB_EPDS names ("serial:EpdType,...", one Mk3BetaGamma EPD 1001 when unset). Each EPD
 * is a plain store of device state; its clock runs from the host's clock. Requests run when they
 * are sent; every callback comes from the reader's own thread. reader3.targets builds it.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* DllReturnCode */
enum { OK = 0, INVALID_COMMS_HANDLE = -2, INVALID_PORT_NAME = -3, INVALID_STATE = -7,
       INVALID_COMPLETION_TOKEN = -8, INVALID_PARAM = -101, INSUFFICIENT_PRIV = -102,
       UNSUPPORTED_OP = -103, RESPONSE_TOO_BIG = -107, DATA_TOO_LONG = -123, NOT_CONNECTED = -202 };

/* Command: mirrors the managed enum, in the same order. */
enum { READ_SELF_TEST_INTERVAL = 0, WRITE_SELF_TEST_INTERVAL, READ_BATTERY_TEST_INTERVAL,
       WRITE_BATTERY_TEST_INTERVAL, READ_CHIRP, WRITE_CHIRP, READ_FACTORY_CAL, WRITE_FACTORY_CAL,
       READ_CAL_DUE, WRITE_CAL_DUE, READ_DISPLAY_OPTIONS, WRITE_DISPLAY_OPTIONS, READ_BACKLIGHT,
       WRITE_BACKLIGHT, READ_DISPLAY_TIMEOUT, WRITE_DISPLAY_TIMEOUT, READ_SWITCH_ON_BUTTON,
       WRITE_SWITCH_ON_BUTTON, READ_RETURN_FOR_READ, WRITE_RETURN_FOR_READ, READ_PROFILE_INTERVAL,
       WRITE_PROFILE_INTERVAL, PLAIN_END,
       READ_RTC = 32, READ_COUNTERS, READ_BASELINE, WRITE_BASELINE, DETECTOR_TEST, READ_DET_THRESH,
       READ_SENS, WRITE_SENS, READ_GAINS, WRITE_GAINS, WRITE_GOLDEN, READ_DOSES, WRITE_DOSES,
       CLEAR_DOSE, CLEAR_TOTAL_DOSE, READ_RATES, READ_PEAKS, CLEAR_PEAKS, READ_QUALITY,
       WRITE_DOSE_WRITE_ENABLE, WRITE_CLEAR_ON_ON, READ_ALARM_THRESH, WRITE_ALARM_THRESH,
       READ_RATE_OFF, WRITE_RATE_OFF, READ_ALARM_CONFIG, WRITE_ALARM_CONFIG, WRITE_ON_OFF,
       READ_STATUS, CLEAR_FAULT, CLEAR_LATCHED, CLEAR_ALL, ISSUE, DEISSUE, READ_IDENTITIES,
       WRITE_SERIAL, READ_SERIAL, READ_CAPS, READ_MARK, READ_TYPE, READ_FIRMWARE, READ_WEARER,
       WRITE_WEARER, PROTECTED_SESSION, WRITE_ACCESS_LEVEL, READ_ACCESS_LEVEL, WRITE_ACCESS_KEY,
       WRITE_BATTERY_LOW, READ_BATTERY_LOW, READ_VOLTAGES, READ_DISPLAY, WRITE_DISPLAY,
       CLEAR_ZONES, READ_ZONES, WRITE_ZONES, WRITE_ZONE_LIST, ADD_ZONES, REMOVE_ZONES,
       READ_IS_ZONE, READ_EEPROM, WRITE_EEPROM, READ_SCRATCH, WRITE_SCRATCH, CLEAR_SCRATCH,
       READ_SCRATCH_SIZE, READ_PROFILE, READ_EVENTS, READ_CAL_DATA, WRITE_MK2_DET, WRITE_MK2_SENS,
       READ_TELEMETRY, WRITE_TELEMETRY, MFR_LOGIN };

/* OperatingStatusFlags, FaultStatusFlags, AlarmStatusFlags, DoseProfileRecordId, AccessLevel */
enum { EPD_ON = 1, ISSUED = 2, DETECTOR_TEST_REQUESTED = 4, CALIBRATION_DUE = 0x40,
       DOSE_WRITE_ENABLED = 0x800, CLEAR_ON_ON = 0x1000, GOLDEN = 0x2000, PROTECTED = 0x4000 };
enum { ERROR_LOGGED = 0x40, LATCHED_ALARMS = 0xF00, LATCHED_RATE_WARNING = 0x100 };
enum { DOSE_CLEARED = 1, SWITCH_ON, SWITCH_OFF, RECORD_ISSUE, RECORD_RETURN, CHANGE_INTERVAL = 9, DOSE = 0x10 };
enum { USER = 1, ADMIN = 2, MANUFACTURER = 5 };

#define EPOCH 946684800u /* the EPDs' epoch, 2000-01-01 UTC, in seconds since 1970 */
#define MAX_EPDS 8
#define NMEAS 7
#define NCOUNT 10
#define NSENS 17
#define NMENU 10
#define NALARM 7
#define NLOG 64
#define NPLAIN (PLAIN_END / 2)
#define EEPROM_SIZE 1024
#define EEPROM_BLOCK 64
#define SCRATCH_SIZE 512
#define REPLY_MAX 8192
#define CAPABILITIES 0x0F
#define MARK "\x03\x01\x00\x02"          /* MarkNumber 3.1, revision 0, build 2 */
#define FIRMWARE "\x02\x04\x01\xd2\x04"  /* VersionNumber 2.4.1 build 1234 */

typedef struct { uint32_t serial; uint8_t type; } Ident; /* DiscoveryIdentifier, natural layout */

#pragma pack(push, 1)
typedef struct { uint16_t id; float value; } IdFloat;       /* MeasValue, CalSensitivity, CalGain */
typedef struct { uint16_t id; uint16_t value; } IdWord;     /* DetectorThresholdData, Mk3RatePercentage */
typedef struct { uint16_t id; uint32_t value; } IdLong;     /* Counter, Mk3DoseAlarms */
typedef struct { uint16_t id; float value; uint32_t time; } PeakRate;
typedef struct { uint16_t meas, count; IdFloat thresholds[4]; } Thresholds;
typedef struct { uint32_t op, fault, alarm; uint16_t issues, fault_code; uint32_t other;
                 uint16_t count; IdLong dose_alarms[4]; } Status;
typedef struct { uint16_t type, length; uint8_t text[64]; } IdString;
typedef struct { uint16_t id, info; uint32_t time; } Event;
typedef struct { uint8_t type, meas; int32_t time; uint32_t value; } Record;
typedef struct { uint8_t menu; uint16_t mask, enables; } DisplayMap;
#pragma pack(pop)

typedef void (*IdentCb)(void *h, Ident id);
typedef void (*DiscoveryCb)(void *h, Ident *ids, int count);
typedef void (*CompletionCb)(void *h, void *token);

typedef struct {
    Ident id;
    int present, connected;
    IdentCb on_disconnect;
    uint32_t serial, made, base_time, base[NCOUNT], peak_time[NMEAS], log_level;
    uint32_t op, fault, alarm;
    uint16_t issues, det[NCOUNT], rate_off[NMEAS], display[NMENU], battery_low[2];
    float total[NMEAS], rate[NMEAS], peak[NMEAS], sens[NSENS], gain[NSENS], thr[NMEAS][4];
    uint8_t level, zones[8], plain[NPLAIN][8], alarms[NALARM][6], tele[7];
    uint8_t has_key[6], key_len[6], key[6][32];
    uint8_t eeprom[EEPROM_SIZE], scratch[SCRATCH_SIZE];
    IdString wearer[4];
    Record profile[NLOG];
    Event events[NLOG];
    int profiles, nevents;
} Epd;

typedef struct { int rc, len; uint8_t data[REPLY_MAX]; } Req;

typedef struct Job {
    struct Job *next;
    IdentCb ident;
    DiscoveryCb discovered;
    CompletionCb completed;
    Req *req;
    int count;
    Ident ids[MAX_EPDS];
} Job;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    Job *head, *tail;
    int closing, count;
    uint32_t option[5];
    DiscoveryCb discovered;
    IdentCb removed;
    Epd epd[MAX_EPDS];
} Reader;

static const struct { const char *name; uint8_t type; } types[] = {
    { "Mk2BetaGamma", 0 }, { "Mk2Neutron", 3 }, { "Mk3BetaGamma", 4 }, { "Mk3Neutron", 7 },
    { "Mk2Gamma", 0x10 }, { "Mk3Gamma", 20 } };

static uint32_t now(void) { return (uint32_t)(time(NULL) - EPOCH); }
static uint16_t u16(const uint8_t *p) { uint16_t v; memcpy(&v, p, 2); return v; }
static uint32_t u32(const uint8_t *p) { uint32_t v; memcpy(&v, p, 4); return v; }

static void put(Req *q, const void *p, int n)
{
    if (q->len + n > REPLY_MAX) { q->rc = RESPONSE_TOO_BIG; return; }
    memcpy(q->data + q->len, p, n);
    q->len += n;
}
static void put8(Req *q, uint8_t v) { put(q, &v, 1); }
static void put16(Req *q, uint16_t v) { put(q, &v, 2); }
static void put32(Req *q, uint32_t v) { put(q, &v, 4); }
/* a time as the device reports it: epoch, seconds since it, untrusted flag */
static void put_time(Req *q, uint32_t native) { put32(q, EPOCH); put32(q, native); put8(q, 0); }

/* the measurements an EPD holds, by its type */
static int held(const Epd *e, unsigned meas)
{
    int mask = (e->id.type & 0x10) || e->id.type == 20 ? 1 : (e->id.type & 3) == 3 ? 9 : 3;
    return meas < NMEAS && (mask >> meas & 1);
}

static uint32_t count(const Epd *e, int id) { return (now() - e->made) * (id + 1); }

/* the time reads of doses, rates and counters report: the clock, or the time the SDK gave */
static uint32_t read_time(const Epd *e)
{
    uint32_t given = u32(e->plain[READ_RETURN_FOR_READ / 2] + 1);
    return e->plain[READ_RETURN_FOR_READ / 2][0] ? now() : given > EPOCH ? given - EPOCH : 0;
}

/* appends a dose profile record and an event log entry */
static void record(Epd *e, int id, int meas, uint32_t value, uint16_t info)
{
    Record r = { id, meas, (int32_t)(now() - e->made), value };
    Event v = { id, info, now() };
    if (e->profiles == NLOG) memmove(e->profile, e->profile + 1, sizeof(Record) * --e->profiles);
    if (e->nevents == NLOG) memmove(e->events, e->events + 1, sizeof(Event) * --e->nevents);
    e->profile[e->profiles++] = r;
    e->events[e->nevents++] = v;
}

static void flag(Epd *e, uint32_t bit, int on) { e->op = on ? e->op | bit : e->op & ~bit; }

static int key_ok(const Epd *e, int level, const uint8_t *key, int n)
{
    return !e->has_key[level] || (e->key_len[level] == n && !memcmp(e->key[level], key, n));
}

static void init_epd(Epd *e, uint32_t serial, uint8_t type)
{
    int i;
    float one = 1.0f;
    e->id.serial = e->serial = serial;
    e->id.type = type;
    e->present = 1;
    e->made = e->base_time = now();
    e->op = DOSE_WRITE_ENABLED;
    e->fault = ERROR_LOGGED;          /* left from its last use */
    e->alarm = LATCHED_RATE_WARNING;
    e->level = USER;
    for (i = 0; i < NMEAS; i++) { e->rate[i] = 0.1f * (i + 1); e->peak[i] = 2 * e->rate[i]; e->peak_time[i] = e->made; }
    for (i = 0; i < NCOUNT; i++) e->det[i] = 1000;
    for (i = 0; i < NSENS; i++) e->sens[i] = e->gain[i] = 1.0f;
    for (i = 0; i < NMENU; i++) e->display[i] = 0xFFFF;
    for (i = 0; i < NALARM; i++) { e->alarms[i][0] = i; e->alarms[i][1] = 1; e->alarms[i][2] = 1; e->alarms[i][4] = 0xD0; e->alarms[i][5] = 0x07; }
    e->battery_low[0] = e->battery_low[1] = 2400;
    e->plain[READ_RETURN_FOR_READ / 2][0] = 1;
    memcpy(e->plain[READ_DISPLAY_OPTIONS / 2], &one, 4);
    memcpy(e->plain[READ_DISPLAY_OPTIONS / 2] + 4, &one, 4);
    e->tele[0] = 1; e->tele[1] = 100; e->tele[3] = 50; e->tele[5] = 30;
    memset(e->zones, 0xFF, sizeof e->zones);
    memset(e->eeprom, 0xFF, sizeof e->eeprom);
    memset(e->scratch, 0xFF, sizeof e->scratch);
    for (i = 0; i < 4; i++) e->wearer[i].type = i;
}

/* Runs one request on one EPD, filling the reply; returns its DllReturnCode. */
static int run(Epd *e, int cmd, const uint8_t *p, int n, Req *q)
{
    int i, id, level, size;
    static const int plain_size[NPLAIN] = { 2, 2, 4, 4, 4, 8, 1, 2, 1, 5, 2 };
#define EACH(step) for (i = 0; i + (step) <= n; i += (step))
#define CHECK(cond) do { if (!(cond)) return INVALID_PARAM; } while (0)
    if (cmd < PLAIN_END) {
        size = plain_size[cmd / 2];
        if (cmd % 2 == 0) { put(q, e->plain[cmd / 2], size); return OK; }
        CHECK(n == size);
        memcpy(e->plain[cmd / 2], p, size);
        if (cmd == WRITE_PROFILE_INTERVAL) record(e, CHANGE_INTERVAL, 0, u16(p), u16(p));
        return OK;
    }
    switch (cmd) {
    case READ_RTC: put_time(q, now()); break;
    case READ_COUNTERS:
        put_time(q, read_time(e));
        put32(q, now() - e->base_time);
        EACH(2) { IdLong c = { id = u16(p + i), 0 }; CHECK(id < NCOUNT); c.value = count(e, id); put(q, &c, sizeof c); }
        break;
    case READ_BASELINE:
        put_time(q, e->base_time);
        for (i = 0; i < NCOUNT; i++) { IdLong c = { i, e->base[i] }; put(q, &c, sizeof c); }
        break;
    case WRITE_BASELINE:
        e->base_time = now();
        for (i = 0; i < NCOUNT; i++) e->base[i] = count(e, i);
        break;
    case DETECTOR_TEST: e->op |= DETECTOR_TEST_REQUESTED; break;
    case READ_DET_THRESH:
        EACH(2) { IdWord t = { id = u16(p + i), 0 }; CHECK(id < NCOUNT); t.value = e->det[id]; put(q, &t, sizeof t); }
        break;
    case READ_SENS: case READ_GAINS:
        EACH(2) { IdFloat f = { id = u16(p + i), 0 }; CHECK(id < NSENS); f.value = cmd == READ_SENS ? e->sens[id] : e->gain[id]; put(q, &f, sizeof f); }
        break;
    case WRITE_SENS: return UNSUPPORTED_OP; /* turned off for this reader */
    case WRITE_GAINS: case WRITE_MK2_SENS:
        EACH(6) { IdFloat f; memcpy(&f, p + i, 6); CHECK(f.id < NSENS); (cmd == WRITE_GAINS ? e->gain : e->sens)[f.id] = f.value; }
        break;
    case WRITE_GOLDEN: flag(e, GOLDEN, p[0]); break;
    case READ_DOSES: case READ_RATES:
        put_time(q, read_time(e));
        EACH(2) { IdFloat v = { id = u16(p + i), 0 }; CHECK(id < NMEAS); v.value = cmd == READ_DOSES ? e->total[id] : e->rate[id]; put(q, &v, sizeof v); }
        break;
    case WRITE_DOSES:
        if (!(e->op & DOSE_WRITE_ENABLED)) return INVALID_STATE;
        EACH(6) { IdFloat v; uint32_t bits; memcpy(&v, p + i, 6); CHECK(v.id < NMEAS); e->total[v.id] = v.value; memcpy(&bits, &v.value, 4); record(e, DOSE, v.id, bits, v.id); }
        break;
    case CLEAR_DOSE: case CLEAR_TOTAL_DOSE:
        if (!(e->op & DOSE_WRITE_ENABLED)) return INVALID_STATE;
        memset(e->total, 0, sizeof e->total);
        record(e, DOSE_CLEARED, 0, 0, 0);
        break;
    case READ_PEAKS:
        put_time(q, now());
        EACH(2) { PeakRate r = { id = u16(p + i), 0, 0 }; CHECK(id < NMEAS); r.value = e->peak[id]; r.time = e->peak_time[id]; put(q, &r, sizeof r); }
        break;
    case CLEAR_PEAKS: memset(e->peak, 0, sizeof e->peak); memset(e->peak_time, 0, sizeof e->peak_time); break;
    case READ_QUALITY: put16(q, 1); put16(q, 0); put32(q, 0); break;
    case WRITE_DOSE_WRITE_ENABLE: flag(e, DOSE_WRITE_ENABLED, p[0]); break;
    case WRITE_CLEAR_ON_ON: flag(e, CLEAR_ON_ON, p[0]); break;
    case READ_ALARM_THRESH: {
        Thresholds t = { id = u16(p), 0 };
        CHECK(id < NMEAS && n <= 10);
        for (i = 2; i + 2 <= n; i += 2) { IdFloat *f = &t.thresholds[t.count++]; f->id = u16(p + i); CHECK(f->id < 4); f->value = e->thr[id][f->id]; }
        put(q, &t, sizeof t);
        break;
    }
    case WRITE_ALARM_THRESH:
        EACH((int)sizeof(Thresholds)) {
            Thresholds t; int k;
            memcpy(&t, p + i, sizeof t);
            CHECK(t.meas < NMEAS && t.count <= 4);
            for (k = 0; k < t.count; k++) { CHECK(t.thresholds[k].id < 4); e->thr[t.meas][t.thresholds[k].id] = t.thresholds[k].value; }
        }
        break;
    case READ_RATE_OFF:
        EACH(2) { IdWord r = { id = u16(p + i), 0 }; if (held(e, id)) { r.value = e->rate_off[id]; put(q, &r, sizeof r); } }
        break;
    case WRITE_RATE_OFF:
        EACH(4) { IdWord r; memcpy(&r, p + i, 4); if (held(e, r.id)) e->rate_off[r.id] = r.value; }
        break;
    case READ_ALARM_CONFIG:
        if (n == 0) for (i = 0; i < NALARM; i++) put(q, e->alarms[i], 6);
        EACH(1) { CHECK(p[i] < NALARM); put(q, e->alarms[p[i]], 6); }
        break;
    case WRITE_ALARM_CONFIG:
        EACH(6) { CHECK(p[i] < NALARM); memcpy(e->alarms[p[i]], p + i, 6); }
        break;
    case WRITE_ON_OFF:
        if (p[0] && !(e->op & EPD_ON)) {
            e->op |= EPD_ON;
            e->issues++;
            if (e->op & CLEAR_ON_ON) { memset(e->total, 0, sizeof e->total); record(e, DOSE_CLEARED, 0, 0, 0); }
            record(e, SWITCH_ON, 0, 0, 0);
        } else if (!p[0] && (e->op & EPD_ON)) {
            e->op &= ~EPD_ON;
            record(e, SWITCH_OFF, 0, 0, 0);
        }
        break;
    case READ_STATUS: {
        Status s = { e->op, e->fault, e->alarm, e->issues, 0, 0, 0 };
        uint32_t due = u32(e->plain[READ_CAL_DUE / 2]);
        if (due && due <= (uint32_t)time(NULL)) s.op |= CALIBRATION_DUE;
        for (i = 0; i < NMEAS; i++) {
            if (!held(e, i)) continue;
            /* AlarmThresholdId: 0 dose alarm, 1 dose warning; DoseAlarmFlags: 1 warning, 2 alarm */
            uint32_t flags = (e->thr[i][1] > 0 && e->total[i] >= e->thr[i][1] ? 1 : 0)
                           | (e->thr[i][0] > 0 && e->total[i] >= e->thr[i][0] ? 2 : 0);
            s.dose_alarms[s.count].id = i;
            s.dose_alarms[s.count++].value = flags;
            s.alarm |= flags;
        }
        put(q, &s, sizeof s);
        break;
    }
    case CLEAR_FAULT: e->fault = 0; break;
    case CLEAR_LATCHED: e->alarm &= ~LATCHED_ALARMS; break;
    case CLEAR_ALL: e->fault = 0; e->alarm &= ~LATCHED_ALARMS; break;
    case ISSUE: e->op |= ISSUED; record(e, RECORD_ISSUE, 0, 0, 0); break;
    case DEISSUE: e->op &= ~ISSUED; record(e, RECORD_RETURN, 0, 0, 0); break;
    case READ_IDENTITIES:
        put32(q, e->serial); put8(q, e->id.type); put32(q, CAPABILITIES);
        put(q, MARK, 4);
        put(q, FIRMWARE, 5);
        put(q, "stub-r3", 7);
        break;
    case WRITE_SERIAL: e->serial = u32(p); break;
    case READ_SERIAL: put32(q, e->serial); break;
    case READ_CAPS: put32(q, CAPABILITIES); break;
    case READ_MARK: put(q, MARK, 4); break;
    case READ_TYPE: put8(q, e->id.type); break;
    case READ_FIRMWARE: put(q, FIRMWARE, 5); break;
    case READ_WEARER:
        id = u16(p);
        CHECK(id < 4);
        if (id != 0 && e->level < ADMIN) return INSUFFICIENT_PRIV; /* only the name is open to users */
        put(q, &e->wearer[id], sizeof(IdString));
        break;
    case WRITE_WEARER: {
        IdString w;
        CHECK(n == sizeof w);
        memcpy(&w, p, sizeof w);
        CHECK(w.type < 4);
        if (w.length > sizeof w.text) return DATA_TOO_LONG;
        if (e->level < ADMIN && !(e->op & PROTECTED)) return INSUFFICIENT_PRIV;
        e->wearer[w.type] = w;
        break;
    }
    case PROTECTED_SESSION: flag(e, PROTECTED, p[0]); break;
    case WRITE_ACCESS_LEVEL:
        level = p[0];
        CHECK(level == USER || level == ADMIN); /* manufacturer only through MfrLogin */
        if (!key_ok(e, level, p + 1, n - 1)) return INSUFFICIENT_PRIV;
        e->level = level;
        break;
    case READ_ACCESS_LEVEL: put8(q, e->level); break;
    case WRITE_ACCESS_KEY:
        if (e->level < ADMIN) return INSUFFICIENT_PRIV;
        level = p[0];
        CHECK((level == USER || level == ADMIN || level == MANUFACTURER) && n - 1 <= 32);
        e->has_key[level] = 1;
        e->key_len[level] = n - 1;
        memcpy(e->key[level], p + 1, n - 1);
        break;
    case MFR_LOGIN:
        if (!key_ok(e, MANUFACTURER, p, n)) return INSUFFICIENT_PRIV;
        e->level = MANUFACTURER;
        break;
    case WRITE_BATTERY_LOW: CHECK(p[0] < 2); e->battery_low[p[0]] = u16(p + 1); break;
    case READ_BATTERY_LOW: CHECK(p[0] < 2); put8(q, p[0]); put16(q, e->battery_low[p[0]]); break;
    case READ_VOLTAGES: put16(q, 3000); put16(q, 2950); put16(q, 3300); break;
    case READ_DISPLAY:
        EACH(1) { DisplayMap d = { p[i], 0xFFFF, 0 }; CHECK(p[i] < NMENU); d.enables = e->display[p[i]]; put(q, &d, sizeof d); }
        break;
    case WRITE_DISPLAY:
        EACH(5) { DisplayMap d; memcpy(&d, p + i, 5); CHECK(d.menu < NMENU); e->display[d.menu] = (e->display[d.menu] & ~d.mask) | (d.enables & d.mask); }
        break;
    case CLEAR_ZONES: memset(e->zones, 0xFF, sizeof e->zones); break;
    case READ_ZONES: put(q, e->zones, sizeof e->zones); break;
    case WRITE_ZONES: CHECK(n == sizeof e->zones); memcpy(e->zones, p, n); break;
    case WRITE_ZONE_LIST: case ADD_ZONES: case REMOVE_ZONES:
        EACH(4) CHECK(u32(p + i) < 64);
        if (cmd == WRITE_ZONE_LIST) memset(e->zones, 0, sizeof e->zones);
        EACH(4) {
            id = u32(p + i);
            e->zones[id / 8] = cmd == REMOVE_ZONES ? e->zones[id / 8] & ~(1 << id % 8) : e->zones[id / 8] | 1 << id % 8;
        }
        break;
    case READ_IS_ZONE: CHECK(u32(p) < 64); put8(q, e->zones[u32(p) / 8] >> u32(p) % 8 & 1); break;
    case READ_EEPROM:
        CHECK(u16(p) + p[2] <= EEPROM_SIZE);
        put16(q, u16(p));
        put(q, e->eeprom + u16(p), p[2]);
        break;
    case WRITE_EEPROM:
        size = n - 2;
        CHECK(u16(p) + size <= EEPROM_SIZE);
        if (size > EEPROM_BLOCK) size = 0; /* larger than a block: nothing is written */
        memcpy(e->eeprom + u16(p), p + 2, size);
        put16(q, size);
        break;
    case READ_SCRATCH:
        CHECK(u16(p) + u16(p + 2) <= SCRATCH_SIZE);
        put16(q, u16(p));
        put(q, e->scratch + u16(p), u16(p + 2));
        break;
    case WRITE_SCRATCH: CHECK(u16(p) + n - 2 <= SCRATCH_SIZE); memcpy(e->scratch + u16(p), p + 2, n - 2); break;
    case CLEAR_SCRATCH: memset(e->scratch, p[0], sizeof e->scratch); break;
    case READ_SCRATCH_SIZE: put16(q, SCRATCH_SIZE); break;
    case READ_PROFILE: put_time(q, e->made); put(q, e->profile, e->profiles * sizeof(Record)); break;
    case READ_EVENTS:
        put_time(q, now());
        for (i = u16(p); i < e->nevents && i < u16(p) + u16(p + 2); i++) put(q, &e->events[i], sizeof(Event));
        break;
    case READ_CAL_DATA:
        put16(q, NCOUNT);
        for (i = 0; i < NCOUNT; i++) { IdWord t = { i, e->det[i] }; put(q, &t, sizeof t); }
        for (i = 0; i < NSENS; i++) { IdFloat f = { i, e->sens[i] }; put(q, &f, sizeof f); }
        break;
    case WRITE_MK2_DET:
        EACH(4) { IdWord t; memcpy(&t, p + i, 4); CHECK(t.id < NCOUNT); e->det[t.id] = t.value; }
        break;
    case READ_TELEMETRY: put(q, e->tele, sizeof e->tele); break;
    case WRITE_TELEMETRY: e->tele[0] = p[0]; break; /* the advertising intervals stay */
    default: return INVALID_PARAM;
    }
    return OK;
}

/* Queues a job for the reader's thread; the lock is held. */
static void post(Reader *r, Job *j)
{
    if (r->tail) r->tail->next = j; else r->head = j;
    r->tail = j;
    pthread_cond_signal(&r->wake);
}

static void post_ident(Reader *r, IdentCb cb, Ident id)
{
    Job *j = calloc(1, sizeof(Job));
    j->ident = cb;
    j->ids[0] = id;
    post(r, j);
}

static void *worker(void *arg)
{
    Reader *r = arg;
    pthread_mutex_lock(&r->lock);
    for (;;) {
        Job *j;
        while (!r->head && !r->closing) pthread_cond_wait(&r->wake, &r->lock);
        if (!(j = r->head)) break;
        if (!(r->head = j->next)) r->tail = NULL;
        pthread_mutex_unlock(&r->lock);
        if (j->discovered) j->discovered(r, j->ids, j->count);
        else if (j->ident) j->ident(r, j->ids[0]);
        else if (j->completed) j->completed(r, j->req);
        free(j);
        pthread_mutex_lock(&r->lock);
    }
    pthread_mutex_unlock(&r->lock);
    return NULL;
}

static Epd *find(Reader *r, Ident id)
{
    int i;
    for (i = 0; i < r->count; i++)
        if (r->epd[i].present && r->epd[i].id.serial == id.serial) return &r->epd[i];
    return NULL;
}

int R3_Open(const char *port, DiscoveryCb discovered, IdentCb removed, void **handle)
{
    const char *spec = getenv("READER3_STUB_EPDS");
    char buf[512], *item, *save, *colon;
    Reader *r;
    size_t i;
    if (!port || !*port) return INVALID_PORT_NAME;
    r = calloc(1, sizeof(Reader));
    strncpy(buf, spec && *spec ? spec : "1001:Mk3BetaGamma", sizeof buf - 1);
    buf[sizeof buf - 1] = 0;
    for (item = strtok_r(buf, ",", &save); item && r->count < MAX_EPDS; item = strtok_r(NULL, ",", &save)) {
        uint8_t type = 4;
        if ((colon = strchr(item, ':'))) {
            *colon = 0;
            for (i = 0; i < sizeof types / sizeof types[0]; i++)
                if (!strcmp(colon + 1, types[i].name)) type = types[i].type;
        }
        init_epd(&r->epd[r->count++], (uint32_t)strtoul(item, NULL, 10), type);
    }
    r->discovered = discovered;
    r->removed = removed;
    pthread_mutex_init(&r->lock, NULL);
    pthread_cond_init(&r->wake, NULL);
    pthread_create(&r->thread, NULL, worker, r);
    *handle = r;
    return OK;
}

int R3_Close(void *h)
{
    Reader *r = h;
    if (!r) return INVALID_COMMS_HANDLE;
    pthread_mutex_lock(&r->lock);
    r->closing = 1;
    pthread_cond_signal(&r->wake);
    pthread_mutex_unlock(&r->lock);
    pthread_join(r->thread, NULL);
    pthread_mutex_destroy(&r->lock);
    pthread_cond_destroy(&r->wake);
    free(r);
    return OK;
}

int R3_SetOption(void *h, int option, uint32_t value)
{
    Reader *r = h;
    if (!r) return INVALID_COMMS_HANDLE;
    if (option < 0 || option > 4 || (option == 0 && value > 6)) return INVALID_PARAM;
    r->option[option] = value;
    return OK;
}

/* Reports the EPDs on the reader: all of them in multiple discovery mode, else the first. */
int R3_StartDiscovery(void *h)
{
    Reader *r = h;
    Job *j;
    int i;
    if (!r) return INVALID_COMMS_HANDLE;
    j = calloc(1, sizeof(Job));
    j->discovered = r->discovered;
    pthread_mutex_lock(&r->lock);
    for (i = 0; i < r->count && (r->option[3] || j->count == 0); i++)
        if (r->epd[i].present) j->ids[j->count++] = r->epd[i].id;
    if (j->count) post(r, j); else free(j);
    pthread_mutex_unlock(&r->lock);
    return OK;
}

int R3_StopDiscovery(void *h)
{
    return h ? OK : INVALID_COMMS_HANDLE;
}

/* Nobody is there to take the EPD off the reader, so the stand-in does, and reports it. */
int R3_AwaitRemoval(void *h, Ident id)
{
    Reader *r = h;
    Epd *e;
    if (!r) return INVALID_COMMS_HANDLE;
    pthread_mutex_lock(&r->lock);
    if ((e = find(r, id))) {
        e->present = 0; /* a connected EPD stays so until it is disconnected */
        post_ident(r, r->removed, e->id);
    }
    pthread_mutex_unlock(&r->lock);
    return e ? OK : INVALID_PARAM;
}

int R3_Connect(void *h, Ident id, IdentCb connected, IdentCb disconnected)
{
    Reader *r = h;
    Epd *e;
    if (!r) return INVALID_COMMS_HANDLE;
    pthread_mutex_lock(&r->lock);
    if ((e = find(r, id))) {
        e->connected = 1;
        e->on_disconnect = disconnected;
        post_ident(r, connected, e->id);
    }
    pthread_mutex_unlock(&r->lock);
    return e ? OK : INVALID_PARAM;
}

/* The alarm record and duration are the parting beep, which a stand-in cannot sound. */
int R3_Disconnect(void *h, Ident id, const uint8_t *alarm, int length, uint32_t duration_ms)
{
    Reader *r = h;
    Epd *e;
    int i, rc = NOT_CONNECTED;
    if (!r) return INVALID_COMMS_HANDLE;
    pthread_mutex_lock(&r->lock);
    for (i = 0; i < r->count; i++)
        if ((e = &r->epd[i])->connected && e->id.serial == id.serial) {
            e->connected = 0;
            post_ident(r, e->on_disconnect, e->id);
            rc = OK;
        }
    pthread_mutex_unlock(&r->lock);
    return rc;
}

int R3_SetEpdLogLevel(void *h, Ident id, uint32_t level)
{
    Reader *r = h;
    Epd *e;
    if (!r) return INVALID_COMMS_HANDLE;
    if (level > 6) return INVALID_PARAM;
    pthread_mutex_lock(&r->lock);
    if ((e = find(r, id))) e->log_level = level;
    pthread_mutex_unlock(&r->lock);
    return e ? OK : INVALID_PARAM;
}

int R3_Send(void *h, Ident id, uint16_t command, const uint8_t *payload, int length,
            CompletionCb completed, void **token)
{
    Reader *r = h;
    Epd *e;
    Job *j;
    Req *q;
    int rc;
    if (!r) return INVALID_COMMS_HANDLE;
    pthread_mutex_lock(&r->lock);
    if (!(e = find(r, id)) || !e->connected) {
        pthread_mutex_unlock(&r->lock);
        return NOT_CONNECTED;
    }
    q = calloc(1, sizeof(Req));
    if ((rc = run(e, command, payload, length, q)) != OK) q->rc = rc;
    j = calloc(1, sizeof(Job));
    j->completed = completed;
    j->req = q;
    post(r, j);
    pthread_mutex_unlock(&r->lock);
    *token = q;
    return OK;
}

int R3_Result(void *h, void *token, uint8_t *reply, int capacity, int *length)
{
    Req *q = token;
    int rc;
    if (!h) return INVALID_COMMS_HANDLE;
    if (!q) return INVALID_COMPLETION_TOKEN;
    rc = q->rc != OK ? q->rc : q->len > capacity ? RESPONSE_TOO_BIG : OK;
    *length = rc == OK ? q->len : 0;
    if (rc == OK) memcpy(reply, q->data, q->len);
    free(q);
    return rc;
}
