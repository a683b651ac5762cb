/*
 * Stand-in for the Windows kernel32.dll library loader, for CANIO.CANHandler on Linux.
 * It is not Windows code: it gives the four calls that CANHandler imports (LoadLibrary,
 * GetProcAddress, FreeLibrary, GetModuleFileName) over dlopen, dlsym and dlclose.
 * Built as kernel32.dll.so, the name .NET on Linux probes first for DllImport("kernel32.dll").
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <stdio.h>
#include <string.h>

/* A bare file name is looked up in the program's folder first, as Windows does: the folder
 * this stand-in was loaded from. Then the usual search of dlopen follows. */
void *LoadLibrary(const char *pc_name)
{
    void *pv_handle = NULL;
    Dl_info t_self;

    if (pc_name == NULL)
    {
        return NULL;
    }
    if ((strchr(pc_name, '/') == NULL) && dladdr((void *)LoadLibrary, &t_self) && (t_self.dli_fname != NULL))
    {
        const char *pc_slash = strrchr(t_self.dli_fname, '/');
        if (pc_slash != NULL)
        {
            char ac_path[4096];
            snprintf(ac_path, sizeof(ac_path), "%.*s/%s", (int)(pc_slash - t_self.dli_fname), t_self.dli_fname, pc_name);
            pv_handle = dlopen(ac_path, RTLD_NOW);
        }
    }
    return (pv_handle != NULL) ? pv_handle : dlopen(pc_name, RTLD_NOW);
}

void *GetProcAddress(void *pv_module, const char *pc_name)
{
    return dlsym(pv_module, pc_name);
}

/* Nonzero on success, as the Windows call returns. */
int FreeLibrary(void *pv_module)
{
    return dlclose(pv_module) == 0;
}

/* Copies the loaded library's path, truncated to the buffer, and returns the characters copied. */
unsigned int GetModuleFileName(void *pv_module, char *pc_result, unsigned int u32_size)
{
    struct link_map *pt_map = NULL;
    size_t u32_length;

    if ((u32_size == 0) || (dlinfo(pv_module, RTLD_DI_LINKMAP, &pt_map) != 0) || (pt_map == NULL))
    {
        return 0;
    }
    u32_length = strlen(pt_map->l_name);
    if (u32_length >= u32_size)
    {
        u32_length = u32_size - 1;
    }
    memcpy(pc_result, pt_map->l_name, u32_length);
    pc_result[u32_length] = '\0';
    return (unsigned int)u32_length;
}
