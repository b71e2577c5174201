/*
 * Carries the JSON messages exchanged with the query service: Request holds the credentials and
 * SQL sent by Proxy.Execute, and Response holds the status and rows that come back.
 */
using ObmeLor.Core;
using System;
using System.Collections.Generic;

namespace ObmeLor.DatabaseProxy
{
    public class Request
    {
        public Request()
        {
            Credentials = new Credentials();
        }

        public Credentials Credentials { get; set; }

        public string? Database { get; set; }

        public string? SQL { get; set; }

        public string AsJSON()
        {
            return Serialization.Serialize(this, true);
        }

        ~Request()
        {
            Credentials = null!;
        }

        public override string ToString()
        {
            return SQL!;
        }
    }

    public class Credentials
    {
        /// <summary>
        /// Generated once per process and shared by every Credentials instance: the 32 hex digits
        /// of a GUID without dashes.
        /// </summary>
        private static readonly string cacheToken = Guid.NewGuid().ToString().Replace("-", "");

        public string CacheToken => cacheToken;

        public string? UserID { get; set; }

        public string? Password { get; set; }
    }


    public class Response
    {
        public Response()
        {
            // Status starts as INCOMPLETE, so Execute treats a reply that leaves it unset as
            // failed.
            Status = "INCOMPLETE";
            Data = new List<List<object>>();
        }

        public string Status { get; set; }

        public List<List<object>> Data { get; set; }

        ~Response()
        {
            Data = null!;
        }
    }
}
