/*
 * Stand-in Latch control DLL for the bridge on Linux under Mono: the native exports of a control
 * compiled to a Latch DLL. The control itself is LatchStubControl.dll beside this library, a C#
 * assembly, because Mono's late binding reaches only managed objects; each export loads it
 * through Mono's embedding API (exported by the mono executable that loads this library) and
 * calls LatchStub.Exports. Built twice: liblatchcontrol.so, and with LATCH_NO_EVENT_HOOK
 * liblatchcontrol_cp.so, which lacks LatchSetControlEventCallback so that the bridge takes the
 * control's events through its connection point.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

extern void *mono_domain_get(void);
extern void *mono_domain_assembly_open(void *domain, const char *name);
extern void *mono_assembly_get_image(void *assembly);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_string_new(void *domain, const char *text);
extern void *mono_object_unbox(void *obj);

/* The path of this library, from which the assembly beside it is found. */
static const char *own_path(void)
{
    static Dl_info info;
    return dladdr((void *)own_path, &info) ? info.dli_fname : "";
}

/* Calls LatchStub.Exports.<name>; NULL when the assembly, the method or the call fails. */
static void *call_exports(const char *name, int argc, void **args)
{
    char path[4096];
    const char *self = own_path();
    const char *slash = strrchr(self, '/');
    snprintf(path, sizeof path, "%.*sLatchStubControl.dll", slash ? (int)(slash - self + 1) : 0, self);
    void *assembly = mono_domain_assembly_open(mono_domain_get(), path);
    void *klass = assembly ? mono_class_from_name(mono_assembly_get_image(assembly), "LatchStub", "Exports") : NULL;
    void *method = klass ? mono_class_get_method_from_name(klass, name, argc) : NULL;
    void *exc = NULL;
    void *result = method ? mono_runtime_invoke(method, NULL, args, &exc) : NULL;
    return exc ? NULL : result;
}

static void *unbox_pointer(void *boxed)
{
    return boxed ? *(void **)mono_object_unbox(boxed) : NULL;
}

void *LatchCreateComInstance(const char *progId)
{
    void *args[] = { mono_string_new(mono_domain_get(), progId ? progId : "") };
    return unbox_pointer(call_exports("CreateInstance", 1, args));
}

void *LatchCreateControlWindow(void *pDisp, void *hParent, int left, int top, int width, int height)
{
    void *args[] = { &pDisp, &hParent, &left, &top, &width, &height };
    return unbox_pointer(call_exports("CreateControlWindow", 6, args));
}

#ifndef LATCH_NO_EVENT_HOOK
void LatchSetControlEventCallback(void *pDisp, void *callback, void *ctx)
{
    void *args[] = { &pDisp, &callback, &ctx };
    call_exports("SetEventCallback", 3, args);
}
#endif

const char *LatchGetTypeLibJson(void)
{
    return unbox_pointer(call_exports("GetTypeLibJson", 0, NULL));
}

/* The HRESULT that an Exports call answered; E_FAIL when the call failed. */
static int32_t unbox_hresult(void *boxed)
{
    return boxed ? *(int32_t *)mono_object_unbox(boxed) : (int32_t)0x80004005;
}

int32_t DllRegisterServer(void)
{
    void *args[] = { mono_string_new(mono_domain_get(), own_path()) };
    return unbox_hresult(call_exports("RegisterServer", 1, args));
}

int32_t DllUnregisterServer(void)
{
    return unbox_hresult(call_exports("UnregisterServer", 0, NULL));
}
