/*
 * Checks user credentials and whether a user exists against an LDAP directory. It uses one
 * connection, bound with the given login DN and password when the object is constructed. Each
 * check builds a user DN as prefix=escaped name,base DN. It then either compares a password
 * attribute on that entry or searches it, and any LdapException becomes false. The instance owns
 * the connection: Dispose releases it and the finalizer disconnects it.
 */
using System;
using System.Text;
using Novell.Directory.Ldap;

namespace Dalveza.Server.Helpers
{
    public class LdapAuth : IDisposable
    {
        private readonly LdapConnection _connection;

        private readonly string _dn;

        private readonly string _passwordAttribute;

        private readonly string _usernamePrefix;

        public LdapAuth(string loginDn, string password, string host, ushort port, string dn, string usernamePrefix, string passwordAttribute = "userPassword")
        {
            _connection = new LdapConnection();

            // Connect and Bind run in the constructor, so a failure here means no instance is ever
            // returned.
            _connection.Connect(host, port);
            _connection.Bind(loginDn, password);

            _dn = dn;
            _usernamePrefix = usernamePrefix;

            // The default parameter value covers only an omitted argument, so an explicit null
            // still falls back here.
            _passwordAttribute = passwordAttribute ?? "userPassword";
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public bool Validate(string username, string password)
        {
            try
            {
                var attribute = new LdapAttribute(_passwordAttribute, password);

                // For prefix "uid", user "a,b" and dn "ou=people,dc=x", this gives
                // "uid=a\,b,ou=people,dc=x".
                var loginDn = _usernamePrefix + "=" + EscapeDnValue(username) + "," + _dn;

                // The password is not bound with; the directory only reports whether the attribute
                // holds that value. A missing entry raises an LdapException, which becomes false.
                return _connection.Compare(loginDn, attribute);
            }
            catch (LdapException)
            {
                return false;
            }
        }

        public bool Exists(string username)
        {
            try
            {
                var loginDn = _usernamePrefix + "=" + EscapeDnValue(username) + "," + _dn;

                // The base is the user's own DN, so any entry found proves the user exists. The
                // loop drains the results so that errors reported while reading them are raised
                // inside the try.
                var results = _connection.Search(loginDn, LdapConnection.SCOPE_SUB, "objectClass=*", new[] { "objectClass" }, false);

                while (results.HasMore())
                {
                    results.Next();
                }

                return true;
            }
            catch (LdapException)
            {
                return false;
            }
        }

        private static string EscapeDnValue(string value)
        {
            // Null and empty names pass through unescaped.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder();

            for (var i = 0; i < value.Length; i++)
            {
                var character = value[i];

                // Special characters are always escaped, a '#' only in the first position, and a
                // space only at either end. For example, " x " becomes "\ x\ ".
                if (character == ',' || character == '+' || character == '"' || character == '\\' || character == '<' || character == '>' || character == ';' || character == '='
                    || (character == '#' && i == 0)
                    || (character == ' ' && (i == 0 || i == value.Length - 1)))
                {
                    builder.Append('\\');
                }

                builder.Append(character);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Runs only if the object is collected, and disconnects on top of whatever Dispose already
        /// did.
        /// </summary>
        ~LdapAuth()
        {
            _connection.Disconnect();
        }
    }
}
