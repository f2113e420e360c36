using System.Globalization;

namespace BravaRen
{
    /// <summary>
    /// The window's words: Russian for a Russian UI, English for every other.
    /// </summary>
    internal sealed class Texts
    {
        public string Minimize { get; private set; }
        public string Close { get; private set; }
        public string TermsLead { get; private set; }
        public string TermsLink { get; private set; }
        public string DesktopIcon { get; private set; }
        public string AutoStart { get; private set; }
        public string WelcomeFresh { get; private set; }
        public string WelcomeUpdate { get; private set; }
        public string WelcomeReinstall { get; private set; }
        public string Install { get; private set; }
        public string Update { get; private set; }
        public string Reinstall { get; private set; }
        public string InstallingTitle { get; private set; }
        public string WaitingPermission { get; private set; }
        public string InstallingSub { get; private set; }
        public string DoneTitle { get; private set; }
        public string DoneSub { get; private set; }
        public string DoneSubStartOnly { get; private set; }
        public string Open { get; private set; }
        public string PermissionTitle { get; private set; }
        public string PermissionSub { get; private set; }
        public string BusyTitle { get; private set; }
        public string BusySub { get; private set; }
        public string DiskTitle { get; private set; }
        public string FailedTitle { get; private set; }
        public string FailedSub { get; private set; }
        public string Retry { get; private set; }
        public string Support { get; private set; }

        // {0} is the drive letter.
        string _diskSub;

        public string DiskSub(string drive) => string.Format(_diskSub, drive);

        public static Texts For(CultureInfo culture) =>
            culture.TwoLetterISOLanguageName == "ru" ? Russian : English;

        static readonly Texts English = new Texts
        {
            Minimize = "Minimize",
            Close = "Close",
            TermsLead = "By installing, you accept the ",
            TermsLink = "public offer",
            DesktopIcon = "Shortcut on the desktop",
            AutoStart = "Start with Windows",
            WelcomeFresh = "Fast and simple. Installs in a minute.",
            WelcomeUpdate = "A new version is ready. Your settings stay.",
            WelcomeReinstall = "This version is already installed. Reinstall it to repair it.",
            Install = "Install",
            Update = "Update",
            Reinstall = "Reinstall",
            InstallingTitle = "Installing",
            WaitingPermission = "Windows asks for permission to install.",
            InstallingSub = "This takes a minute.",
            DoneTitle = "All set",
            DoneSub = "renbevan is installed. Its shortcut is on the desktop.",
            DoneSubStartOnly = "renbevan is installed. Find it in the Start menu.",
            Open = "Open renbevan",
            PermissionTitle = "Permission needed",
            PermissionSub = "Windows asked for permission and it was declined. Install again and answer Yes.",
            BusyTitle = "renbevan is running",
            BusySub = "Its files could not be replaced. Close renbevan and try again.",
            DiskTitle = "Not enough space",
            _diskSub = "Installing needs 400 MB free on drive {0}:. Free some space and try again.",
            FailedTitle = "Installation failed",
            FailedSub = "Something went wrong. Try again, or write to support.",
            Retry = "Try again",
            Support = "Write to support",
        };

        static readonly Texts Russian = new Texts
        {
            Minimize = "Свернуть",
            Close = "Закрыть",
            TermsLead = "Устанавливая, вы принимаете условия ",
            TermsLink = "публичной оферты",
            DesktopIcon = "Ярлык на рабочем столе",
            AutoStart = "Запускать вместе с Windows",
            WelcomeFresh = "Быстро и просто. Установка займёт минуту.",
            WelcomeUpdate = "Готова новая версия. Настройки сохранятся.",
            WelcomeReinstall = "Эта версия уже установлена. Переустановите её, чтобы исправить.",
            Install = "Установить",
            Update = "Обновить",
            Reinstall = "Переустановить",
            InstallingTitle = "Установка",
            WaitingPermission = "Windows запрашивает разрешение на установку.",
            InstallingSub = "Это займёт минуту.",
            DoneTitle = "Готово",
            DoneSub = "renbevan установлен. Ярлык на рабочем столе.",
            DoneSubStartOnly = "renbevan установлен. Он есть в меню «Пуск».",
            Open = "Открыть renbevan",
            PermissionTitle = "Нужно разрешение",
            PermissionSub = "Windows запросила разрешение, и в нём было отказано. Установите снова и ответьте «Да».",
            BusyTitle = "renbevan запущен",
            BusySub = "Не удалось заменить его файлы. Закройте renbevan и попробуйте снова.",
            DiskTitle = "Мало места",
            _diskSub = "Для установки нужно 400 МБ свободного места на диске {0}:. Освободите место и попробуйте снова.",
            FailedTitle = "Не удалось установить",
            FailedSub = "Что-то пошло не так. Попробуйте снова или напишите в поддержку.",
            Retry = "Попробовать снова",
            Support = "Написать в поддержку",
        };
    }
}
