/*
 * Plain stand-in for the product's native OpenVPN plug-in (qstvpn_auth_plugin.so), which is not
 * part of this project. It registers no hook, so OpenVPN starts with it loaded; the server's
 * Manager checks the VPN users' passwords through the management interface.
 */
#include <openvpn/openvpn-plugin.h>

OPENVPN_EXPORT int openvpn_plugin_open_v3(const int version, struct openvpn_plugin_args_open_in const *args,
                                          struct openvpn_plugin_args_open_return *ret)
{
    (void) version;
    (void) args;
    ret->type_mask = 0;
    ret->handle = (openvpn_plugin_handle_t *) 1;
    return OPENVPN_PLUGIN_FUNC_SUCCESS;
}

OPENVPN_EXPORT int openvpn_plugin_func_v1(openvpn_plugin_handle_t handle, const int type, const char *argv[],
                                          const char *envp[])
{
    (void) handle;
    (void) type;
    (void) argv;
    (void) envp;
    return OPENVPN_PLUGIN_FUNC_SUCCESS;
}

OPENVPN_EXPORT void openvpn_plugin_close_v1(openvpn_plugin_handle_t handle)
{
    (void) handle;
}
