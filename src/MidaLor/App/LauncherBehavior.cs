/*
 * The combo box in SettingsWindow maps its item index straight to these values, so their order
 * matters.
 */
namespace MidaLor
{
    // プレイ開始後のランチャーの動作
    public enum LauncherBehavior
    {
        KeepOpen,
        Minimize,
        Close
    }
}
