/* Stand-in for the Windows console API in kernel32.dll, with only what the tray's Program.Main calls
   (AllocConsole, GetStdHandle). Built by the build as libkernel32.so beside the exe; a dllmap in the
   exe.config points Mono at it. The process already has a terminal, which plays the console. */
#include <stddef.h>
#include <stdint.h>

/* Mono's embedding API, exported by the mono executable that loads this library. */
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

/* Under Mono a file descriptor is a valid handle only once Mono has opened it as one; reading
   Console.Out makes Mono do so for the standard streams, as Windows' AllocConsole gives them. */
int AllocConsole(void)
{
    void *console = mono_class_from_name(mono_get_corlib(), "System", "Console");
    void *getOut = console ? mono_class_get_method_from_name(console, "get_Out", 0) : NULL;
    void *exc = NULL;
    if (getOut == NULL)
    {
        return 0;
    }
    mono_runtime_invoke(getOut, NULL, NULL, &exc);
    return exc == NULL;
}

/* Mono's handles for the standard streams are their file descriptors. */
intptr_t GetStdHandle(int32_t nStdHandle)
{
    switch (nStdHandle)
    {
    case -10: return 0; /* STD_INPUT_HANDLE */
    case -11: return 1; /* STD_OUTPUT_HANDLE */
    case -12: return 2; /* STD_ERROR_HANDLE */
    default: return -1; /* INVALID_HANDLE_VALUE */
    }
}
