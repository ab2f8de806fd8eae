namespace Dalveza.EtoForms
{
    /// <summary>
    /// Launching the client at login, as the platform does it.
    /// </summary>
    public interface IAutoStart
    {
        void Set();

        void UnSet();
    }

    /// <summary>
    /// The platform's dark mode; null follows the system.
    /// </summary>
    public interface IDarkMode
    {
        bool? Dark { set; }
    }
}
