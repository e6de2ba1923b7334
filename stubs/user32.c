/* Sustituto de user32.dll para correr ManooUI bajo Mono en X11 (no es la
   biblioteca de Windows). Solo trae las funciones que el programa llama y
   las resuelve con Xlib sobre la pantalla de DISPLAY. Mono lo encuentra
   como libuser32.so junto a ManooUI.exe. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <time.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;

static Display *pantalla;

static Display *Pantalla(void)
{
    if (!pantalla) pantalla = XOpenDisplay(NULL);
    return pantalla;
}

int GetCursorPos(POINT *p)
{
    Display *d = Pantalla();
    Window raiz, hijo;
    int wx, wy;
    unsigned int mascara;
    if (!d || !XQueryPointer(d, DefaultRootWindow(d), &raiz, &hijo, &p->x, &p->y, &wx, &wy, &mascara)) return 0;
    return 1;
}

/* Las teclas virtuales de Windows y sus equivalentes en X; una tecla
   virtual puede tener varias filas (izquierda y derecha). */
static const struct { int vk; KeySym ks; } TECLAS[] = {
    { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x0D, XK_KP_Enter },
    { 0x10, XK_Shift_L }, { 0x10, XK_Shift_R }, { 0x11, XK_Control_L }, { 0x11, XK_Control_R },
    { 0x12, XK_Alt_L }, { 0x12, XK_Alt_R }, { 0x13, XK_Pause }, { 0x14, XK_Caps_Lock },
    { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next },
    { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up },
    { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete },
    { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R },
    { 0xA0, XK_Shift_L }, { 0xA1, XK_Shift_R }, { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R },
    { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R },
    { 0xBA, XK_semicolon }, { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus },
    { 0xBE, XK_period }, { 0xBF, XK_slash }, { 0xC0, XK_grave }, { 0xDB, XK_bracketleft },
    { 0xDC, XK_backslash }, { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe },
};

static KeySym Simbolo(int vk)
{
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    return NoSymbol;
}

static int Pulsada(Display *d, const char *mapa, KeySym ks)
{
    KeyCode k = ks == NoSymbol ? 0 : XKeysymToKeycode(d, ks);
    return k && (mapa[k / 8] & (1 << (k % 8)));
}

short GetAsyncKeyState(int vk)
{
    /* vigilar pregunta por cada tecla en cada vuelta: el mapa del teclado
       se pide al servidor una vez cada 10 ms como mucho. */
    static char mapa[32];
    static struct timespec pedido;
    struct timespec ahora;
    Display *d = Pantalla();
    if (!d) return 0;
    if (vk == 0x01 || vk == 0x02 || vk == 0x04)
    {
        Window raiz, hijo;
        int x, y, wx, wy;
        unsigned int mascara = 0;
        XQueryPointer(d, DefaultRootWindow(d), &raiz, &hijo, &x, &y, &wx, &wy, &mascara);
        unsigned int boton = vk == 0x01 ? Button1Mask : vk == 0x02 ? Button3Mask : Button2Mask;
        return (mascara & boton) ? (short)0x8000 : 0;
    }
    clock_gettime(CLOCK_MONOTONIC, &ahora);
    if ((ahora.tv_sec - pedido.tv_sec) * 1000000000L + (ahora.tv_nsec - pedido.tv_nsec) > 10000000L)
    {
        XQueryKeymap(d, mapa);
        pedido = ahora;
    }
    if (Pulsada(d, mapa, Simbolo(vk))) return (short)0x8000;
    for (unsigned i = 0; i < sizeof TECLAS / sizeof TECLAS[0]; i++)
        if (TECLAS[i].vk == vk && Pulsada(d, mapa, TECLAS[i].ks)) return (short)0x8000;
    return 0;
}

int GetSystemMetrics(int indice)
{
    Display *d = Pantalla();
    if (!d) return 0;
    if (indice == 0) return DisplayWidth(d, DefaultScreen(d));
    if (indice == 1) return DisplayHeight(d, DefaultScreen(d));
    return 0;
}

/* SPI_GETWORKAREA (0x0030): el área de trabajo que anuncia el gestor de
   ventanas en _NET_WORKAREA o, sin él, la pantalla entera. */
int SystemParametersInfo(unsigned accion, unsigned parametro, RECT *r, unsigned bandera)
{
    Display *d = Pantalla();
    Atom tipo;
    int formato;
    unsigned long n = 0, resto;
    unsigned char *datos = NULL;
    Atom area;
    if (!d || accion != 0x0030) return 0;
    area = XInternAtom(d, "_NET_WORKAREA", True);
    r->left = 0; r->top = 0;
    r->right = GetSystemMetrics(0); r->bottom = GetSystemMetrics(1);
    if (area != None && XGetWindowProperty(d, DefaultRootWindow(d), area, 0, 4, False,
            XA_CARDINAL, &tipo, &formato, &n, &resto, &datos) == Success && datos && n >= 4 && formato == 32)
    {
        long *a = (long *)datos;
        r->left = a[0]; r->top = a[1]; r->right = a[0] + a[2]; r->bottom = a[1] + a[3];
    }
    if (datos) XFree(datos);
    return 1;
}

/* Las llamadas de DPI salen bien y no cambian nada. */
int SetProcessDPIAware(void) { return 1; }
void *SetThreadDpiAwarenessContext(void *contexto) { return contexto; }
