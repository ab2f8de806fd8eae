namespace Dalveza.OpenVpn.Resources {
  using System;


  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  public class Localization {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Localization() {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.Equals(null, resourceMan)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Dalveza.OpenVpn.Resources.Localization", typeof(Localization).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }
    
    public static string Cli_Create_Bind_and_not {
      get {
        return ResourceManager.GetString("Cli_Create_Bind_and_not", resourceCulture);
      }
    }

    public static string Cli_Create_Directory_Change_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Directory_Change_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Chroot_Directory_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Chroot_Directory_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Tun_Close_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Tun_Close_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_HTTP_proxy_password_file_cannot_be_found {
      get {
        return ResourceManager.GetString("Cli_Create_HTTP_proxy_password_file_cannot_be_found", resourceCulture);
      }
    }

    public static string Cli_Create_Cannot_Set_Addr_Without_Bind {
      get {
        return ResourceManager.GetString("Cli_Create_Cannot_Set_Addr_Without_Bind", resourceCulture);
      }
    }

    public static string Cli_Create_Cannot_Set_Port_Not_Bind {
      get {
        return ResourceManager.GetString("Cli_Create_Cannot_Set_Port_Not_Bind", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_mode_chosen {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_mode_chosen", resourceCulture);
      }
    }

    public static string Cli_Create_Cannot_Port_Both {
      get {
        return ResourceManager.GetString("Cli_Create_Cannot_Port_Both", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_protocol_chosen {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_protocol_chosen", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_forced_protocol_chosen {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_forced_protocol_chosen", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_number_of_resolve_retries {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_number_of_resolve_retries", resourceCulture);
      }
    }

    public static string Cli_Create_Before_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Before_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_After_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_After_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_script_security_level {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_script_security_level", resourceCulture);
      }
    }

    public static string Cli_Create_Socks_proxy_password_file_cannot_be_found {
      get {
        return ResourceManager.GetString("Cli_Create_Socks_proxy_password_file_cannot_be_found", resourceCulture);
      }
    }

    public static string Cli_Create_After_TUN_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_After_TUN_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_client_certificate_verification_state {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_client_certificate_verification_state", resourceCulture);
      }
    }

    public static string Cli_Create_Auth_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Auth_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Client_Connected_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Client_Connected_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Client_Disconnected_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Client_Disconnected_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Client_Configuration_Directory_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Client_Configuration_Directory_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Temp_Directory_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Temp_Directory_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Addr_Validation_Command_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Addr_Validation_Command_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Cannot_Auth_Stdin_And_File_Same_Time {
      get {
        return ResourceManager.GetString("Cli_Create_Cannot_Auth_Stdin_And_File_Same_Time", resourceCulture);
      }
    }

    public static string Cli_Create_Auth_File_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Auth_File_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_authentication_retry_mode {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_authentication_retry_mode", resourceCulture);
      }
    }

    public static string Cli_Create_Shared_Secret_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Shared_Secret_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_CA_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_CA_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Certificates_Directory_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Certificates_Directory_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_DH_Params_Not_found {
      get {
        return ResourceManager.GetString("Cli_Create_DH_Params_Not_found", resourceCulture);
      }
    }

    public static string Cli_Create_Local_Certificate_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Local_Certificate_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Private_Key_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Private_Key_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_PKCS_12_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_PKCS_12_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_TLS_Key_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_TLS_Key_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Private_Key_Password_File_Not_Found {
      get {
        return ResourceManager.GetString("Cli_Create_Private_Key_Password_File_Not_Found", resourceCulture);
      }
    }

    public static string Cli_Create_Invalid_tunnel_device_type {
      get {
        return ResourceManager.GetString("Cli_Create_Invalid_tunnel_device_type", resourceCulture);
      }
    }

    public static string Cli_Create_Management_interface_port_must_be_specified {
      get {
        return ResourceManager.GetString("Cli_Create_Management_interface_port_must_be_specified", resourceCulture);
      }
    }

    public static string Cli_Create_Management_interface_hostname_or_address_must_be_specified {
      get {
        return ResourceManager.GetString("Cli_Create_Management_interface_hostname_or_address_must_be_specified", resourceCulture);
      }
    }

    public static string Cli_Create_Cannot_Management_Interface_Password_Both {
      get {
        return ResourceManager.GetString("Cli_Create_Cannot_Management_Interface_Password_Both", resourceCulture);
      }
    }

    public static string Cli_Create_The_management_interface_password_file_cannot_be_found {
      get {
        return ResourceManager.GetString("Cli_Create_The_management_interface_password_file_cannot_be_found", resourceCulture);
      }
    }

    public static string ClientStatisticsEventArgs_ToString {
      get {
        return ResourceManager.GetString("ClientStatisticsEventArgs_ToString", resourceCulture);
      }
    }

    public static string ServerStatisticsEventArgs_ToString {
      get {
        return ResourceManager.GetString("ServerStatisticsEventArgs_ToString", resourceCulture);
      }
    }

    public static string Helpers_EscapePath_Invalid_char_found_in_path {
      get {
        return ResourceManager.GetString("Helpers_EscapePath_Invalid_char_found_in_path", resourceCulture);
      }
    }

    public static string Management_Incorrect_password {
      get {
        return ResourceManager.GetString("Management_Incorrect_password", resourceCulture);
      }
    }

    public static string Management_No_password {
      get {
        return ResourceManager.GetString("Management_No_password", resourceCulture);
      }
    }

    public static string Process_Cannot_find_OpenVPN {
      get {
        return ResourceManager.GetString("Process_Cannot_find_OpenVPN", resourceCulture);
      }
    }

    public static string Process_Not_Yet_Started {
      get {
        return ResourceManager.GetString("Process_Not_Yet_Started", resourceCulture);
      }
    }

    public static string Process_CheckLinuxPermissions_OpenVPN_Mode {
      get {
        return ResourceManager.GetString("Process_CheckLinuxPermissions_OpenVPN_Mode", resourceCulture);
      }
    }

    public static string Process_CheckLinuxPermissions_OpenVPN_Owner {
      get {
        return ResourceManager.GetString("Process_CheckLinuxPermissions_OpenVPN_Owner", resourceCulture);
      }
    }

    public static string Process_StartMacOs_Authorization_prompt {
      get {
        return ResourceManager.GetString("Process_StartMacOs_Authorization_prompt", resourceCulture);
      }
    }

    public static string Process_Not_a_correct_PID {
      get {
        return ResourceManager.GetString("Process_Not_a_correct_PID", resourceCulture);
      }
    }

    public static string Process_OpenVpn_not_started_successfully {
      get {
        return ResourceManager.GetString("Process_OpenVpn_not_started_successfully", resourceCulture);
      }
    }

    public static string Process_daemon_port_file_not_found {
      get {
        return ResourceManager.GetString("Process_daemon_port_file_not_found", resourceCulture);
      }
    }

    public static string Process_invalid_daemon_port {
      get {
        return ResourceManager.GetString("Process_invalid_daemon_port", resourceCulture);
      }
    }

    public static string OpenVpnVersion_Invalid_version_string {
      get {
        return ResourceManager.GetString("OpenVpnVersion_Invalid_version_string", resourceCulture);
      }
    }

    public static string IpAddressPool_Start_address_cannot_be_empty {
      get {
        return ResourceManager.GetString("IpAddressPool_Start_address_cannot_be_empty", resourceCulture);
      }
    }

    public static string IpAddressPool_End_address_cannot_be_empty {
      get {
        return ResourceManager.GetString("IpAddressPool_End_address_cannot_be_empty", resourceCulture);
      }
    }
  }
}
