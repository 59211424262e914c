/*
 * Stand-in for the Windows host, not part of the product: the four user32/kernel32 entry points
 * that the installer calls through DllImport and that Mono lacks on Linux. Built into
 * libuser32.so and libkernel32.so beside RalriLorTecnico.exe, where Mono finds them.
 * Windows are the top-level windows of the X display in DISPLAY; strings are UTF-16, as the
 * DllImports declare them.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

#define EXPORTA __attribute__((visibility("default")))

typedef int (*Cada)(void *janela, void *parametro);

static Display *tela;

static int IgnorarErro(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* Errors from a window that closed meanwhile are ignored only during our own calls. */
static Display *Abrir(int (**antes)(Display *, XErrorEvent *)) {
    if (!tela) tela = XOpenDisplay(NULL);
    if (tela) *antes = XSetErrorHandler(IgnorarErro);
    return tela;
}

static void Fechar(int (*antes)(Display *, XErrorEvent *)) {
    XSync(tela, False);
    XSetErrorHandler(antes);
}

EXPORTA int EnumWindows(Cada cada, void *parametro) {
    int (*antes)(Display *, XErrorEvent *);
    Window raiz, pai, *filhas = NULL;
    unsigned int n = 0, i;
    if (!Abrir(&antes)) return 1;
    int ok = XQueryTree(tela, DefaultRootWindow(tela), &raiz, &pai, &filhas, &n);
    Fechar(antes);
    if (!ok) return 0;
    for (i = 0; i < n; i++)
        if (!cada((void *)(uintptr_t)filhas[i], parametro)) break;
    if (filhas) XFree(filhas);
    return 1;
}

EXPORTA int IsWindowVisible(void *janela) {
    int (*antes)(Display *, XErrorEvent *);
    XWindowAttributes a;
    if (!Abrir(&antes)) return 0;
    int ok = XGetWindowAttributes(tela, (Window)(uintptr_t)janela, &a);
    Fechar(antes);
    return ok && a.map_state == IsViewable;
}

/* UTF-8 into at most max UTF-16 units; returns how many were written. */
static int Utf16(const unsigned char *s, uint16_t *d, int max) {
    int n = 0;
    while (*s && n < max) {
        uint32_t c = *s++;
        int resto = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (resto) c &= 0x3F >> resto;
        while (resto-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max) break;
            c -= 0x10000;
            d[n++] = (uint16_t)(0xD800 | (c >> 10));
            d[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else d[n++] = (uint16_t)c;
    }
    return n;
}

EXPORTA int GetWindowText(void *janela, uint16_t *texto, int max) {
    int (*antes)(Display *, XErrorEvent *);
    Window w = (Window)(uintptr_t)janela;
    unsigned char *nome = NULL;
    char *antigo = NULL;
    Atom tipo;
    int formato, n = 0;
    unsigned long itens, resta;
    if (max <= 0) return 0;
    if (Abrir(&antes)) {
        if (XGetWindowProperty(tela, w, XInternAtom(tela, "_NET_WM_NAME", False), 0, 1024, False,
                XInternAtom(tela, "UTF8_STRING", False), &tipo, &formato, &itens, &resta, &nome) == Success && nome)
            n = Utf16(nome, texto, max - 1);
        else if (XFetchName(tela, w, &antigo) && antigo)
            n = Utf16((unsigned char *)antigo, texto, max - 1);
        if (nome) XFree(nome);
        if (antigo) XFree(antigo);
        Fechar(antes);
    }
    texto[n] = 0;
    return n;
}

EXPORTA int DeleteFile(const uint16_t *nome) {
    /* Each UTF-16 unit takes at most 3 bytes in UTF-8; a surrogate pair, 4 for two units. */
    size_t n = 0, i = 0;
    while (nome[n]) n++;
    char *caminho = malloc(3 * n + 1), *p = caminho;
    if (!caminho) return 0;
    while (i < n) {
        uint32_t c = nome[i++];
        if (c >= 0xD800 && c < 0xDC00 && i < n && nome[i] >= 0xDC00 && nome[i] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (nome[i++] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | (c >> 18)); *p++ = (char)(0x80 | ((c >> 12) & 0x3F)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    int ok = unlink(caminho) == 0;
    free(caminho);
    return ok;
}
