using System.Windows;

namespace ObriDex.Views
{
    /// <summary>Result of the cold-start no-connection prompt.</summary>
    public enum NoConnectionChoice
    {
        /// <summary>Resume automatically once the connection is back.</summary>
        AutoResume,

        /// <summary>User declined or canceled; keep filtering disabled.</summary>
        KeepDisabled
    }

}
