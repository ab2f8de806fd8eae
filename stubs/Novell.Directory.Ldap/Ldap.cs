// Stand-in for the Novell.Directory.Ldap package (not served by any registry here): the members
// that the server calls, handed on to System.DirectoryServices.Protocols.
using System;
using System.Net;
using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapException : Exception
    {
        public LdapException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class LdapAttribute
    {
        public LdapAttribute(string name, string value)
        {
            Name = name;
            StringValue = value;
        }

        public string Name { get; }

        public string StringValue { get; }
    }

    public class LdapSearchResults
    {
        private readonly Protocols.SearchResultEntryCollection _entries;
        private int _next;

        internal LdapSearchResults(Protocols.SearchResultEntryCollection entries)
        {
            _entries = entries;
        }

        public bool HasMore()
        {
            return _next < _entries.Count;
        }

        /// <summary>
        /// This gives only the entry's distinguished name, while the Novell class's Next gives an
        /// LdapEntry.
        /// </summary>
        public string Next()
        {
            return _entries[_next++].DistinguishedName;
        }
    }

    public class LdapConnection : IDisposable
    {
        public const int SCOPE_BASE = 0;
        public const int SCOPE_ONE = 1;
        public const int SCOPE_SUB = 2;

        private Protocols.LdapConnection _connection;

        /// <summary>
        /// No server is contacted here: the System.DirectoryServices.Protocols connection is only
        /// built, and it reaches the server at the first Bind or request. The Novell class connects
        /// in Connect.
        /// </summary>
        public void Connect(string host, int port)
        {
            _connection = new Protocols.LdapConnection(new Protocols.LdapDirectoryIdentifier(host, port));
            _connection.SessionOptions.ProtocolVersion = 3;
            _connection.AuthType = Protocols.AuthType.Basic;
        }

        public void Bind(string dn, string password)
        {
            Run(() => _connection.Bind(new NetworkCredential(dn, password)));
        }

        public bool Compare(string dn, LdapAttribute attribute)
        {
            var response = Run(() => (Protocols.CompareResponse)_connection.SendRequest(new Protocols.CompareRequest(dn, attribute.Name, attribute.StringValue)));
            return response.ResultCode == Protocols.ResultCode.CompareTrue;
        }

        public LdapSearchResults Search(string searchBase, int scope, string filter, string[] attributes, bool typesOnly)
        {
            var request = new Protocols.SearchRequest(searchBase, filter, (Protocols.SearchScope)scope, attributes) { TypesOnly = typesOnly };
            return new LdapSearchResults(Run(() => (Protocols.SearchResponse)_connection.SendRequest(request)).Entries);
        }

        public void Disconnect()
        {
            Dispose();
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }

        private static T Run<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (Exception e) when (e is Protocols.DirectoryException || e is Protocols.LdapException)
            {
                throw new LdapException(e.Message, e);
            }
        }

        private static void Run(Action operation)
        {
            Run(() =>
            {
                operation();
                return 0;
            });
        }
    }
}
