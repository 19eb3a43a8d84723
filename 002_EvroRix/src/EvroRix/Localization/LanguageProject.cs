namespace EvroRix.Localization
{
    /// <summary>
    /// Projects whose interface strings the language service keeps
    /// </summary>
    public enum LanguageProject
    {
        Satellite
    }
}
