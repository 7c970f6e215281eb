// Ersatz für die Windows-DLL-Funktionen, die das Projekt aufruft (user32, gdi32, kernel32, wtsapi32, dnsapi):
// die schlichteste ehrliche Antwort auf diesem Rechner. Vordergrundfenster = das Fenster mit dem X-Fokus, sein
// Prozess = dessen _NET_WM_PID (fehlt sie: der Prozess des X-Clients, dem es gehört); Leerlauf aus der
// X-Bildschirmschoner-Erweiterung; Sitzung = diese, ihr Benutzer = $USER. Gebaut von Windows.targets (gcc … -lX11 -lXss -lXRes).
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static pthread_mutex_t sperre = PTHREAD_MUTEX_INITIALIZER;
static Display *anzeige;
static XErrorHandler vorher;

// Fehler der eigenen Verbindung (z. B. ein Fenster ist gerade verschwunden) nicht tödlich werden lassen.
static int Fehler(Display *d, XErrorEvent *e) { return d == anzeige || !vorher ? 0 : vorher(d, e); }

static Display *Anzeige(void) {
    if (!anzeige && (anzeige = XOpenDisplay(NULL))) vorher = XSetErrorHandler(Fehler);
    return anzeige;
}

static uint32_t Millisekunden(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

// user32
void *GetForegroundWindow(void) {
    Window fenster = None;
    int art;
    pthread_mutex_lock(&sperre);
    if (Anzeige()) XGetInputFocus(anzeige, &fenster, &art);
    pthread_mutex_unlock(&sperre);
    return fenster == None || fenster == PointerRoot ? NULL : (void *)(uintptr_t)fenster;
}

// Ohne _NET_WM_PID: der Prozess des X-Clients, dem das Fenster gehört (X-Resource-Erweiterung).
static uint32_t ClientPid(Display *d, Window w) {
    XResClientIdSpec frage = {w, XRES_CLIENT_ID_PID_MASK};
    XResClientIdValue *werte = NULL;
    long anzahl = 0;
    int ereignis, fehler;
    uint32_t pid = 0;
    if (XResQueryExtension(d, &ereignis, &fehler) && XResQueryClientIds(d, 1, &frage, &anzahl, &werte) == Success) {
        for (long i = 0; i < anzahl && !pid; i++)
            if (XResGetClientPid(&werte[i]) > 0) pid = (uint32_t)XResGetClientPid(&werte[i]);
        XResClientIdsDestroy(anzahl, werte);
    }
    return pid;
}

// Prozess des Fensters (oder seines nächsten Vorfahren) aus _NET_WM_PID; der Hauptthread hat dieselbe Nummer.
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) {
    uint32_t gefunden = 0;
    pthread_mutex_lock(&sperre);
    Display *d = Anzeige();
    Atom name = d ? XInternAtom(d, "_NET_WM_PID", False) : None;
    for (Window w = (Window)(uintptr_t)hwnd; d && w != None && !gefunden;) {
        Atom typ;
        int format;
        unsigned long anzahl, rest;
        unsigned char *daten = NULL;
        if (XGetWindowProperty(d, w, name, 0, 1, False, XA_CARDINAL, &typ, &format, &anzahl, &rest, &daten) == Success
            && daten) {
            if (anzahl == 1 && format == 32) gefunden = (uint32_t) * (unsigned long *)daten;
            XFree(daten);
        }
        Window wurzel = None, eltern = None, *kinder = NULL;
        unsigned int n;
        if (!gefunden && XQueryTree(d, w, &wurzel, &eltern, &kinder, &n) && kinder) XFree(kinder);
        w = gefunden || eltern == wurzel ? None : eltern;
    }
    if (d && hwnd && !gefunden) gefunden = ClientPid(d, (Window)(uintptr_t)hwnd);
    pthread_mutex_unlock(&sperre);
    if (pid) *pid = gefunden;
    return gefunden;
}

// Zeitpunkt der letzten Eingabe, im Takt der Uhr seit dem Start (wie GetTickCount).
int GetLastInputInfo(LASTINPUTINFO *info) {
    unsigned long leer = 0;
    int ereignis, fehler;
    pthread_mutex_lock(&sperre);
    if (Anzeige() && XScreenSaverQueryExtension(anzeige, &ereignis, &fehler)) {
        XScreenSaverInfo *s = XScreenSaverAllocInfo();
        if (s && XScreenSaverQueryInfo(anzeige, DefaultRootWindow(anzeige), s)) leer = s->idle;
        if (s) XFree(s);
    }
    pthread_mutex_unlock(&sperre);
    info->dwTime = Millisekunden() - (uint32_t)leer;
    return 1;
}

int LockWorkStation(void) {
    printf("[Windows] Arbeitsstation gesperrt\n");
    fflush(stdout);
    return 1;
}

// gdi32: die Schrift nimmt GDI+ selbst aus dem Speicher (PrivateFontCollection); hier nur der Erfolg.
void *AddFontMemResourceEx(void *daten, uint32_t laenge, void *reserviert, uint32_t *anzahl) {
    if (anzahl) *anzahl = 1;
    return daten && laenge ? (void *)1 : NULL;
}

// kernel32: die aktive Sitzung ist die dieses Prozesses.
uint32_t WTSGetActiveConsoleSessionId(void) { return (uint32_t)getsid(0); }

// wtsapi32: nur WTSUserName (5), als UTF-16-Zeichenkette mit Null am Ende.
int WTSQuerySessionInformationW(void *server, int sitzung, int klasse, uint16_t **puffer, uint32_t *bytes) {
    const char *name = getenv("USER");
    struct passwd *pw;
    if ((!name || !*name) && (pw = getpwuid(geteuid()))) name = pw->pw_name;
    if (klasse != 5 || !name) return 0;
    size_t laenge = strlen(name), n = 0;
    uint16_t *text = malloc((laenge + 1) * sizeof(uint16_t));
    for (const unsigned char *z = (const unsigned char *)name; *z;) {
        uint32_t c = *z++;
        int folge = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= folge ? 0x3F >> folge : 0x7F;
        while (folge-- > 0 && (*z & 0xC0) == 0x80) c = c << 6 | (*z++ & 0x3F);
        text[n++] = c > 0xFFFF ? '?' : (uint16_t)c;
    }
    text[n] = 0;
    *puffer = text;
    *bytes = (uint32_t)((n + 1) * sizeof(uint16_t));
    return 1;
}

void WTSFreeMemory(void *speicher) { free(speicher); }

// dnsapi: es gibt keinen eigenen Zwischenspeicher zu leeren.
int DnsFlushResolverCache(void) { return 1; }
