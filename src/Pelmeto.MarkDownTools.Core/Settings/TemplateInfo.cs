namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// 模板来源。 Source of a template.
/// </summary>
public enum TemplateSource
{
    /// <summary>
    /// appsettings.json 中内置的模板。 Built-in template from appsettings.json.
    /// </summary>
    BuiltIn,

    /// <summary>
    /// 应用安装目录下的模板。 Template from the app installation directory (read-only).
    /// </summary>
    App,

    /// <summary>
    /// 用户模板文件夹中的模板。 Template from the user folder.
    /// </summary>
    User
}

/// <summary>
/// 模板信息。 A template entry shown in the UI.
/// </summary>
public sealed record TemplateInfo(string Name, string Path, TemplateSource Source);
