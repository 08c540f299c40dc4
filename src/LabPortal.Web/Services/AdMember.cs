/*
 * Holds an immutable pair, set once by the constructor and never changed: a Sam string and a
 * Direct flag.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;

namespace LabPortal.Web.Services
{
    public sealed class AdMember
    {
        public string Sam { get; }
        public bool Direct { get; }
        public AdMember(string sam, bool direct) { Sam = sam; Direct = direct; }
    }
}
