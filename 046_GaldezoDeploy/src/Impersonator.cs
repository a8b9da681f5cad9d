namespace Galdezo.Deploy {

    using System;
    using System.Runtime.InteropServices;
    using System.Security.Principal;


    /// <summary>
    /// Модуль обеспечивает имперсонализацию.
    /// </summary>
    public class Impersonator : IDisposable {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int SECURITY_IMPERSONATION = 2;

        private WindowsImpersonationContext context;

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        /// <param name="credential">Консолидированная аутентификационная информация.</param>
        public Impersonator(Credential credential) {
            if (credential != null) {
                Logon(credential.Domain, credential.UserName, credential.Password);
            }
        }

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        /// <param name="credential">Сетевая аутентификационная информация.</param>
        public Impersonator(System.Net.NetworkCredential credential) {
            if (credential != null) {
                Logon(credential.Domain, credential.UserName, credential.Password);
            }
        }

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        /// <param name="username">Имя пользователя.</param>
        /// <param name="password">Пароль.</param>
        public Impersonator(string username, string password) {
            var index = username?.IndexOf('\\') ?? -1;

            Logon(index == -1
                ? Environment.MachineName
                : username.Substring(0, index),     // Domain.
                username.Substring(index + 1),      // Username.
                password);
        }

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        /// <param name="domain">Домен.</param>
        /// <param name="username">Имя пользователя.</param>
        /// <param name="password">Пароль.</param>
        public Impersonator(string domain, string username, string password) {
            Logon(domain, username, password);
        }

        /// <summary>
        /// Выполняет определяемые приложением задачи, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
        /// </summary>
        public void Dispose() {
            Revert();
        }

        /// <summary>
        /// Выполняет попытку запустить имперсонализированный контекст.
        /// </summary>
        /// <param name="domain">Домен.</param>
        /// <param name="username">Имя пользователя.</param>
        /// <param name="password">Пароль.</param>
        private void Logon(string domain, string username, string password) {
            if (context != null) {
                Revert();
            }

            var token = IntPtr.Zero;
            var duplicate = IntPtr.Zero;

            try {
                context = WindowsIdentity.Impersonate(IntPtr.Zero);

                if (Natives.LogonUser(username, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, ref token) == 0) {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                if (Natives.DuplicateToken(token, SECURITY_IMPERSONATION, ref duplicate) == 0) {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                new WindowsIdentity(duplicate).Impersonate();
            }
            finally {
                if (token != IntPtr.Zero) {
                    Natives.CloseHandle(token);
                }

                if (duplicate != IntPtr.Zero) {
                    Natives.CloseHandle(duplicate);
                }
            }
        }

        /// <summary>
        /// Выполняет попытку прекратить имперсонализированный контекст.
        /// </summary>
        private void Revert() {
            if (context != null) {
                context.Undo();
            }

            context = null;
        }
    }
}
