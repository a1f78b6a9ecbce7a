/*
 * Shows the update channels for an app as a menu and writes the chosen one to launcher settings.
 * The items are rebuilt from the AppViewModel in DataContext each time the menu becomes visible.
 * Dev mode adds extra channels and a fixed-version entry. The click handlers report the result
 * through the ChannelChanged and FixedVersionRequested events.
 */
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Logger;
using VelreTro.Local;
using VelreTro.UI.ViewModel;
using VelreTro.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using static VelreTro.UI.ViewModel.AppViewModel;

namespace VelreTro.UI.Controls
{
    public partial class AppChannelsMenuItem : MenuItem
    {
        public event EventHandler<AppChannels>? ChannelChanged;
        public event EventHandler<AppViewModel>? FixedVersionRequested;

        public AppChannelsMenuItem()
        {
            InitializeComponent();
        }

        private void MenuItem_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (IsVisible)
                {
                    var appVM = DataContext as AppViewModel;
                    var itemStyle = FindResource("ChannelItemStyle") as Style;

                    // Clearing first keeps items from piling up on each open and lets the checked
                    // marks reflect the current requested version.
                    Items.Clear();

                    AddChannelItem(AppChannels.Stable, itemStyle, appVM!);
                    AddChannelItem(AppChannels.Beta, itemStyle, appVM!);
                    AddChannelItem(AppChannels.alpha, itemStyle, appVM!);

                    // The devel and localhost channels, marked with a skull icon, and the
                    // fixed-version item are added only in dev mode.
                    if (Debugging.DebugSettings.Current.IsDevMode)
                    {
                        AddChannelItem(AppChannels.devel, itemStyle, appVM!, skull: true);
                        AddChannelItem(AppChannels.localhost, itemStyle, appVM!, skull: true);

                        Items.Add(new Separator());

                        Items.Add(new MenuItem()
                        {
                            Header = "Fixed version...",
                            Style = FindResource("FixedVersionItemStyle") as Style,
                            Icon = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Skull }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App channels menu: open");
            }
        }

        private void ChannelItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App channels menu: select update channel");

                var item = sender as MenuItem;
                var appVM = item!.DataContext as AppViewModel;
                // The channel comes from the item's Tag, set in AddChannelItem.
                var appChannel = (AppChannels)item.Tag;

                var selAppChannel = appVM!.RequestedVersion.Channel;
                var requestedVersion = appVM.RequestedVersion.Version;
                // Choosing the checked channel again does nothing unless a fixed version is set;
                // then it clears that version, because the new setting carries only a channel.
                if (appChannel != selAppChannel || requestedVersion != null)
                {
                    LauncherSettings.Current.SetAppVersion(appVM.App.Id, new() { Channel = appChannel });
                    appVM.OnRequestedVersionChanged();

                    // ChannelChanged fires only when the stored setting was actually replaced.
                    ChannelChanged?.Invoke(this, appChannel);
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App channels menu: select update channel");
            }
        }

        private void EditVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App channels menu: fixed version");

                var item = sender as MenuItem;
                // The item's DataContext is the app view model, which is passed to the
                // FixedVersionRequested handler.
                var appVM = item!.DataContext as AppViewModel;

                FixedVersionRequested?.Invoke(this, appVM!);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App channels menu: fixed version");
            }
        }

        private void AddChannelItem(AppChannels channel, Style? itemStyle, AppViewModel appVM, bool skull = false)
        {
            // An item is checked only when it matches the requested channel and no fixed version
            // is set, so with a pinned version no channel shows as checked.
            Items.Add(new MenuItem()
            {
                Header = channel.ToString(),
                Icon = skull ? new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Skull } : null,
                Tag = channel,
                Style = itemStyle,
                IsChecked = channel == appVM.RequestedVersion.Channel && appVM.RequestedVersion.Version == null
            });
        }
    }
}
