/*
 * Stand-in for the equaliser engine, Native31Apo.dll, that Windows' audio service loads into a
 * device's effect chain. It cannot process audio here and publishes no meters; it gives the
 * controller what it asks of the DLL itself: Native31GetResponse, the response curve computed for
 * real from the settings block that EqSettings.NativeResponse writes, with the filter formulas of
 * Equalizer.Biquad, and the COM self-registration exports, which record this file's full path as
 * the engine class's InprocServer32 and remove that class key again, in Mono's registry store.
 * Built with gcc as a shared library under the DLL's own name, beside Qurvature.exe.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <ftw.h>
#include <limits.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define S_OK 0
#define SELFREG_E_CLASS ((int32_t)0x80040201)
#define E_INVALIDARG ((int32_t)0x80070057)
#define BANDS 31

typedef struct { double b0, b1, b2, a1, a2; } section;

static void set(section *s, double n0, double n1, double n2, double d0, double d1, double d2)
{
    s->b0 = n0 / d0; s->b1 = n1 / d0; s->b2 = n2 / d0; s->a1 = d1 / d0; s->a2 = d2 / d0;
}

static void peaking(section *s, double frequency, double gain_db, double rate, double q)
{
    double a = pow(10, gain_db / 40), w = 2 * M_PI * frequency / rate;
    double alpha = sin(w) / (2 * q), c = cos(w);
    set(s, 1 + alpha * a, -2 * c, 1 - alpha * a, 1 + alpha / a, -2 * c, 1 - alpha / a);
}

/* One section of a Butterworth cascade of order passes; an odd order ends in a first-order one. */
static void cut(section *s, double frequency, double rate, int high, int passes, int pass)
{
    if (passes % 2 == 1 && pass == passes / 2) {
        double k = tan(M_PI * frequency / rate);
        if (high) set(s, 1, -1, 0, k + 1, k - 1, 0);
        else set(s, k, k, 0, k + 1, k - 1, 0);
        return;
    }
    double q = 1 / (2 * sin((2 * pass + 1) * M_PI / (2 * passes)));
    double w = 2 * M_PI * frequency / rate, alpha = sin(w) / (2 * q), c = cos(w);
    if (high) set(s, (1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + alpha, -2 * c, 1 - alpha);
    else set(s, (1 - c) / 2, 1 - c, (1 - c) / 2, 1 + alpha, -2 * c, 1 - alpha);
}

static double magnitude(const section *s, double frequency, double rate)
{
    double w = 2 * M_PI * frequency / rate;
    double nr = s->b0 + s->b1 * cos(w) + s->b2 * cos(2 * w), ni = -s->b1 * sin(w) - s->b2 * sin(2 * w);
    double dr = 1 + s->a1 * cos(w) + s->a2 * cos(2 * w), di = -s->a1 * sin(w) - s->a2 * sin(2 * w);
    return sqrt((nr * nr + ni * ni) / (dr * dr + di * di));
}

/* The block holds, in order and little-endian: version 1, bypass, preamp, then left gains, Q and
 * frequencies, right gains, Q and frequencies (31 floats each), HP and LP enabled, HP and LP
 * frequency, HP and LP slope (whole dB/octave, or thousandths from 6000 up) and stereo link. */
typedef struct {
    const uint8_t *at;
} reader;

static int32_t read_int(reader *r) { int32_t v; memcpy(&v, r->at, 4); r->at += 4; return v; }
static float read_float(reader *r) { float v; memcpy(&v, r->at, 4); r->at += 4; return v; }
static double read_slope(reader *r) { int32_t v = read_int(r); return v < 6000 ? v : v / 1000.0; }

static int passes_of(double slope)
{
    int passes = (int)lround(slope / 6);
    return passes < 1 ? 1 : passes > 8 ? 8 : passes;
}

int32_t Native31GetResponse(uint32_t bytes, const uint8_t *settings, uint32_t rate, uint32_t channel,
                            uint32_t count, const double *frequencies, double *db)
{
    float arrays[6][BANDS];
    if (settings == NULL || bytes < 12 + sizeof arrays + 28 || rate == 0 || channel > 1) return E_INVALIDARG;
    reader r = { settings };
    if (read_int(&r) != 1) return E_INVALIDARG;
    int bypass = read_int(&r);
    double preamp = read_float(&r);
    for (int a = 0; a < 6; a++) for (int i = 0; i < BANDS; i++) arrays[a][i] = read_float(&r);
    int hp = read_int(&r), lp = read_int(&r);
    double hp_frequency = read_float(&r), lp_frequency = read_float(&r);
    double hp_slope = read_slope(&r), lp_slope = read_slope(&r);
    int link = read_int(&r);
    /* The gains already carry the link and the band masks; Q and frequency of the right channel
       follow the left ones while the channels are linked. */
    const float *gain = arrays[channel ? 3 : 0];
    const float *q = arrays[channel && !link ? 4 : 1], *frequency = arrays[channel && !link ? 5 : 2];
    section sections[BANDS + 8];
    int used = 0;
    for (int i = 0; i < BANDS; i++) peaking(&sections[used++], frequency[i], gain[i], rate, q[i]);
    for (int high = 1; high >= 0; high--) {
        if (!(high ? hp : lp)) continue;
        int passes = passes_of(high ? hp_slope : lp_slope);
        for (int pass = 0; pass < (passes + 1) / 2; pass++)
            cut(&sections[used++], high ? hp_frequency : lp_frequency, rate, high, passes, pass);
    }
    for (uint32_t i = 0; i < count; i++) {
        if (bypass) { db[i] = 0; continue; }
        double f = fmin(frequencies[i], rate * .499), gain_total = 1;
        for (int s = 0; s < used; s++) gain_total *= magnitude(&sections[s], f, rate);
        db[i] = preamp + 20 * log10(fmax(1e-10, gain_total));
    }
    return S_OK;
}

/* Mono keeps HKLM in folders under MONO_REGISTRY_PATH (by default /etc/mono/registry), a folder a
 * key, named in lower case, with the key's values in values.xml; DeviceSetup.EnginePath reads the
 * default value of the engine class's InprocServer32 from there through Microsoft.Win32.Registry. */
static void class_key(char *key, size_t size)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    snprintf(key, size, "%s/LocalMachine/software/classes/clsid/{e67bca32-19e9-4aba-9a56-31e840710b12}",
             store ? store : "/etc/mono/registry");
}

int32_t DllRegisterServer(void)
{
    Dl_info self;
    char path[PATH_MAX], key[PATH_MAX + 64];
    if (!dladdr((void *)DllRegisterServer, &self) || !realpath(self.dli_fname, path)) return SELFREG_E_CLASS;
    class_key(key, PATH_MAX);
    strcat(key, "/inprocserver32");
    for (char *c = key + 1; *c; c++)
        if (*c == '/') { *c = 0; mkdir(key, 0755); *c = '/'; }
    mkdir(key, 0755);
    strcat(key, "/values.xml");
    FILE *values = fopen(key, "w");
    if (values == NULL) return SELFREG_E_CLASS;
    fputs("<values>\n<value name=\"\"\ntype=\"string\">", values);
    for (const char *c = path; *c; c++)
        if (*c == '&') fputs("&amp;", values);
        else if (*c == '<') fputs("&lt;", values);
        else fputc(*c, values);
    fputs("</value>\n</values>\n", values);
    return fclose(values) == 0 ? S_OK : SELFREG_E_CLASS;
}

static int remove_entry(const char *path, const struct stat *status, int type, struct FTW *walk)
{
    return remove(path);
}

int32_t DllUnregisterServer(void)
{
    char key[PATH_MAX];
    class_key(key, sizeof key);
    return nftw(key, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 || errno == ENOENT ? S_OK : SELFREG_E_CLASS;
}
