/*
 * Gets an Outlook application object over COM and finds a configured account by a hash. Connect
 * tries an assembly named by an environment variable, then a running Outlook, then a new one.
 * Account hashes each account of a session with Key and returns the match, releasing the COM
 * references it does not return.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace IxreTro
{
    internal static partial class Outlook
    {
        static object Connect()
        {
            object app;
            // IXRETRO_OUTLOOK names an assembly whose Outlook.Application stands in for the COM server.
            string standIn = Environment.GetEnvironmentVariable("IXRETRO_OUTLOOK");
            if (!string.IsNullOrEmpty(standIn)) {
                // The constructor's own exception is rethrown rather than the reflection wrapper.
                try { return Activator.CreateInstance(Assembly.LoadFrom(standIn).GetType("Outlook.Application", true)); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
            // GetActiveObject throws COMException when no instance is running, so one is created
            // instead.
            try { app = Marshal.GetActiveObject("Outlook.Application"); }
            catch (COMException) {
                Type t = Type.GetTypeFromProgID("Outlook.Application");
                // GetTypeFromProgID gives null when the ProgID is not registered.
                if (t == null) throw new Exception("O Outlook clássico não está instalado. Esta integração não usa o Novo Outlook nem o Outlook na web.");
                app = Activator.CreateInstance(t);
            }
            return app;
        }
        static void Release(object value) { if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); }
        static string Text(Dictionary<string,object> p, string key) { object v; return p.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }
        static string Key(dynamic account)
        {
            // The three fields are joined with "|", and the SHA-256 hex digest is lowercased,
            // which always gives 64 characters.
            string source = Convert.ToString(account.DisplayName) + "|" + Convert.ToString(account.SmtpAddress) + "|" + Convert.ToString(account.AccountType);
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "").ToLowerInvariant();
        }
        static object Account(dynamic session, string id)
        {
            // The id must match Key's exact form, and the \z anchor also rejects a trailing
            // newline.
            if (!Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z")) throw new Exception("Escolha a conta do Outlook nas configurações.");
            dynamic accounts = null;
            try {
                accounts = session.Accounts;
                // The COM collection is 1-based, so i runs from 1 through Count.
                for (int i = 1; i <= accounts.Count; i++) {
                    object a = accounts.Item(i);
                    if (Key(a) == id) return a;
                    // The matched account is returned unreleased, so the caller owns it.
                    Release(a);
                }
            }
            finally { Release(accounts); }
            throw new Exception("A conta escolhida não está neste Outlook. Escolha novamente nas configurações.");
        }
    }
}
