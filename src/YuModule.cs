using BepInEx.Configuration;

namespace LorraRo;

/// <summary>
/// One feature of the menu. Plugin.Register binds its Enabled switch as [Id] Enabled, runs Setup,
/// and calls OnToggled on every change of that switch.
/// </summary>
public abstract class YuModule
{
    public abstract string Id { get; }
    public abstract string Title { get; }
    public abstract bool HostOnly { get; }
    public abstract string Description { get; }
    public abstract string Summary { get; }
    public abstract string[] Details { get; }
    public virtual YuCategory Category => YuCategory.Small;
    protected virtual bool EnabledByDefault => true;
    /// <summary>
    /// The live line under the card's title; null shows none.
    /// </summary>
    public virtual string Status => null;

    /// <summary>
    /// The plugin's config file, shared by every module.
    /// </summary>
    protected ConfigFile Config { get; private set; }
    public ConfigEntry<bool> Enabled { get; private set; }

    protected virtual void Setup() { }
    protected virtual void OnToggled(bool on) { }
    public virtual void BuildSettings(YuSettings s) { }

    internal void Bind(ConfigFile cfg)
    {
        Config = cfg;
        Enabled = cfg.Bind(Id, "Enabled", EnabledByDefault, Description);
        Setup();
        Enabled.SettingChanged += (sender, e) => OnToggled(Enabled.Value);
    }
}
