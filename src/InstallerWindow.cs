/*
 * Builds a borderless, rounded WPF window that installs or removes a driver package through one
 * primary button, and shows progress and results in a status card. The constructor creates the
 * whole visual tree in code and keeps references to the badge, detail text, progress bar and both
 * buttons, which later methods rewrite to show state. On load the window fades its content in,
 * checks the OS version and the administrator role, then asks DriverManager whether the driver is
 * present. The installed flag then decides whether the primary button installs or uninstalls. Slow
 * steps run under Task.Run and are awaited on the UI thread, while the busy flag set by SetBusy
 * blocks re-entry and closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace VBCableModernInstaller
{
    internal sealed class InstallerWindow : Window
    {
        /// <summary>
        /// Starts at Opacity 0. WindowLoaded either animates it to 1 or sets it to 1 directly, so
        /// the content stays invisible until the Loaded handler runs.
        /// </summary>
        private readonly Grid contentRoot;
        /// <summary>
        /// SetState recolours this badge and statusText together, keeping the same hue at a low
        /// alpha for the badge background.
        /// </summary>
        private readonly Border statusBadge;
        private readonly TextBlock statusText;
        /// <summary>
        /// The single line of user-facing detail. SetBusy, each install stage and SetState all
        /// overwrite it, so the last writer wins.
        /// </summary>
        private readonly TextBlock detailText;
        /// <summary>
        /// Stays hidden until SetBusy(true) shows it in indeterminate mode. No code ever sets a
        /// real percentage.
        /// </summary>
        private readonly ProgressBar progress;
        /// <summary>
        /// Its label switches between the install and uninstall wording, but PrimaryButtonClick
        /// reads the installed flag, not this label.
        /// </summary>
        private readonly Button primaryButton;
        private readonly Button secondaryButton;
        private readonly Color accent = Color.FromRgb(0, 113, 227);
        /// <summary>
        /// Set by RefreshState, and by InstallAsync and UninstallAsync only after every step has
        /// succeeded. A failed step leaves it unchanged.
        /// </summary>
        private bool installed;
        /// <summary>
        /// True while awaited work runs. PrimaryButtonClick and the close button both ignore clicks
        /// while it is set.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Only builds controls and wires handlers here. Every system check and all driver work
        /// wait until the Loaded event.
        /// </summary>
        internal InstallerWindow()
        {
            Title = "VB-CABLE_lorlelia";
            Width = 780;
            Height = 570;
            MinWidth = 720;
            MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF throws if AllowsTransparency is true while WindowStyle is anything but None. The
            // transparent background lets the rounded chrome border and its shadow show as the
            // window edge.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // In high-contrast mode the custom palette gives way to plain black, white and
            // near-black values.
            Color windowColor = SystemParameters.HighContrast ? Colors.Black : Color.FromRgb(246, 248, 252);
            Color cardColor = SystemParameters.HighContrast ? Color.FromRgb(20, 20, 20) : Color.FromArgb(224, 255, 255, 255);
            Brush primaryTextBrush = SystemParameters.HighContrast ? Brushes.White : new SolidColorBrush(Color.FromRgb(28, 28, 30));
            Brush secondaryTextBrush = SystemParameters.HighContrast ? Brushes.White : new SolidColorBrush(Color.FromRgb(99, 99, 102));

            Border chrome = new Border
            {
                CornerRadius = new CornerRadius(28),
                Background = new SolidColorBrush(windowColor),
                BorderBrush = new SolidColorBrush(SystemParameters.HighContrast ? Colors.White : Color.FromArgb(90, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 34,
                    ShadowDepth = 12,
                    Opacity = 0.22,
                    Color = Colors.Black,
                },
            };
            Content = chrome;

            // ClipToBounds trims the blurred backdrop ellipses, which are pushed past the grid's
            // edges by negative margins, to the grid's rectangle.
            Grid root = new Grid { ClipToBounds = true };
            chrome.Child = root;
            // The shapes are added before contentRoot, so they render beneath it. With Margin
            // (-210, -250, -210, -250) and top-right alignment, the 560-pixel ellipse overhangs
            // the right edge by 210 and the top by 250.
            AddBackdropShape(root, 560, 560, Color.FromArgb(48, 80, 148, 255), -210, -250, HorizontalAlignment.Right, VerticalAlignment.Top);
            AddBackdropShape(root, 410, 410, Color.FromArgb(38, 133, 94, 255), -180, -180, HorizontalAlignment.Left, VerticalAlignment.Bottom);

            // Row 0 holds the auto-height title bar and row 1, sized by star, holds the body.
            contentRoot = new Grid { Margin = new Thickness(34, 24, 34, 30), Opacity = 0 };
            contentRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(contentRoot);

            Grid titleBar = new Grid { Height = 42, Background = Brushes.Transparent };
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // With the system title bar removed, this grid becomes the drag handle. DragMove
            // throws unless the left button is down, which the ButtonState check ensures.
            titleBar.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
            contentRoot.Children.Add(titleBar);

            StackPanel brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titleBar.Children.Add(brand);
            Border brandMark = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(accent),
                Margin = new Thickness(0, 0, 10, 0),
            };
            brandMark.Child = new TextBlock
            {
                Text = "⌁",
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = 22,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -3, 0, 0),
            };
            brand.Children.Add(brandMark);
            brand.Children.Add(new TextBlock
            {
                Text = "VB-CABLE_lorlelia",
                FontFamily = GetBrandFont(),
                FontSize = 15,
                Foreground = primaryTextBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // Built with a fixed width of 38 and a height of 34. The bottom padding of 3 lifts the
            // glyph to look centred.
            Button close = MakeButton("×", new SolidColorBrush(Color.FromArgb(18, 0, 0, 0)), primaryTextBrush, 38, 34);
            close.FontSize = 22;
            close.Padding = new Thickness(0, 0, 0, 3);
            // A close request during install or uninstall is ignored, so the window cannot be shut
            // from this button mid-operation.
            close.Click += delegate
            {
                if (!busy) Close();
            };
            Grid.SetColumn(close, 1);
            titleBar.Children.Add(close);

            Grid body = new Grid { Margin = new Thickness(28, 22, 28, 0) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The status card column is fixed at 300 pixels, and the text column takes whatever
            // width remains.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            Grid.SetRow(body, 1);
            contentRoot.Children.Add(body);

            StackPanel copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 46, 6) };
            body.Children.Add(copy);

            Border iconShell = new Border
            {
                Width = 72,
                Height = 72,
                CornerRadius = new CornerRadius(22),
                Background = new LinearGradientBrush(Color.FromRgb(45, 139, 255), Color.FromRgb(0, 98, 214), 55),
                Margin = new Thickness(0, 0, 0, 24),
                Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 8, Opacity = 0.24, Color = accent },
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            iconShell.Child = new TextBlock
            {
                Text = "⌁",
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = 50,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -8, 0, 0),
            };
            copy.Children.Add(iconShell);

            copy.Children.Add(new TextBlock
            {
                Text = "一根简单、可靠的\n虚拟音频线缆。",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 33,
                FontWeight = FontWeights.SemiBold,
                LineHeight = 41,
                Foreground = primaryTextBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            });
            copy.Children.Add(new TextBlock
            {
                Text = "把一个应用的声音，清晰地送到另一个应用。\n使用 VB-Audio 原版签名驱动。",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                LineHeight = 24,
                Foreground = secondaryTextBrush,
                TextWrapping = TextWrapping.Wrap,
            });

            Border card = new Border
            {
                CornerRadius = new CornerRadius(24),
                Background = new SolidColorBrush(cardColor),
                BorderBrush = new SolidColorBrush(SystemParameters.HighContrast ? Colors.White : Color.FromArgb(150, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(26),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 28,
                    ShadowDepth = 7,
                    Opacity = 0.12,
                    Color = Colors.Black,
                },
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(card, 1);
            body.Children.Add(card);

            StackPanel stack = new StackPanel();
            card.Child = stack;
            // Starts in accent colour at alpha 20. Later calls to SetState use alpha 24 with the
            // colour of the new state.
            statusBadge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(11, 5, 11, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Color.FromArgb(20, accent.R, accent.G, accent.B)),
                Margin = new Thickness(0, 0, 0, 17),
            };
            statusText = new TextBlock
            {
                Text = "正在检查",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(accent),
            };
            statusBadge.Child = statusText;
            stack.Children.Add(statusBadge);
            stack.Children.Add(new TextBlock
            {
                Text = "VB-Audio Virtual Cable",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = primaryTextBrush,
                Margin = new Thickness(0, 0, 0, 7),
            });
            stack.Children.Add(new TextBlock
            {
                Text = "驱动版本 1.0.3.5 · Pack43",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = secondaryTextBrush,
                Margin = new Thickness(0, 0, 0, 18),
            });

            // A MinHeight of 47 leaves room for about two lines at LineHeight 22, so the card
            // height changes less as messages switch between one and two lines.
            detailText = new TextBlock
            {
                Text = "正在读取系统状态…",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                LineHeight = 22,
                Foreground = primaryTextBrush,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 47,
            };
            stack.Children.Add(detailText);

            // Hidden rather than Collapsed keeps the bar's space reserved, so the buttons below do
            // not shift when it appears.
            progress = new ProgressBar
            {
                Height = 4,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Margin = new Thickness(0, 17, 0, 20),
                Foreground = new SolidColorBrush(accent),
                Background = new SolidColorBrush(Color.FromArgb(22, 0, 0, 0)),
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Hidden,
            };
            stack.Children.Add(progress);

            // Passing NaN as the width makes MakeButton leave Width unset, so the button stretches
            // across the card.
            primaryButton = MakeButton("安装驱动", new SolidColorBrush(accent), Brushes.White, double.NaN, 47);
            primaryButton.FontSize = 14;
            primaryButton.FontWeight = FontWeights.SemiBold;
            primaryButton.Click += PrimaryButtonClick;
            stack.Children.Add(primaryButton);

            // Starts enabled. RefreshState and the install and uninstall paths later set
            // IsEnabled, and OpenControlPanel checks that the file exists on its own.
            secondaryButton = MakeButton("打开控制面板", new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)), primaryTextBrush, double.NaN, 43);
            secondaryButton.Margin = new Thickness(0, 10, 0, 0);
            secondaryButton.Click += OpenControlPanel;
            stack.Children.Add(secondaryButton);

            // Startup checks run only after the window has loaded, so error messages land in
            // controls that are already built.
            Loaded += WindowLoaded;
        }

        /// <summary>
        /// Walks the installed font families and returns the first whose Source matches either
        /// listed name, ignoring case. If neither is installed it falls back to the system message
        /// font.
        /// </summary>
        private static FontFamily GetBrandFont()
        {
            foreach (FontFamily family in Fonts.SystemFontFamilies)
            {
                if (string.Equals(family.Source, "NSimSun", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(family.Source, "新宋体", StringComparison.OrdinalIgnoreCase))
                {
                    return family;
                }
            }

            return SystemFonts.MessageFontFamily;
        }

        /// <summary>
        /// Adds a soft, blurred circle that takes no mouse input. x and y are applied to both
        /// opposite margins, so a negative value pushes the ellipse past whichever edge it is
        /// aligned to.
        /// </summary>
        private static void AddBackdropShape(Panel parent, double width, double height, Color color, double x, double y,
            HorizontalAlignment horizontal, VerticalAlignment vertical)
        {
            Ellipse ellipse = new Ellipse
            {
                Width = width,
                Height = height,
                Fill = new SolidColorBrush(color),
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Margin = new Thickness(x, y, x, y),
                IsHitTestVisible = false,
                Effect = new BlurEffect { Radius = 68 },
            };
            parent.Children.Add(ellipse);
        }

        /// <summary>
        /// Replaces the default button template with a Border whose corner radius is 14 and a
        /// centred ContentPresenter. Without the stock chrome there are no built-in hover or press
        /// visuals, so the event handlers below supply them through opacity and scale.
        /// </summary>
        private static Button MakeButton(string text, Brush background, Brush foreground, double width, double height)
        {
            Button button = new Button
            {
                Content = text,
                Background = background,
                Foreground = foreground,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 8, 16, 8),
                Height = height,
                Cursor = Cursors.Hand,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
                FocusVisualStyle = null,
            };
            if (!double.IsNaN(width)) button.Width = width;

            FrameworkElementFactory shell = new FrameworkElementFactory(typeof(Border));
            shell.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            // The TemplatedParent binding lets each button's Background property, which callers
            // set, paint the rounded Border.
            shell.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            // The content template is forwarded too, so the presenter shows the string content the
            // same way a standard button would.
            content.SetBinding(ContentPresenter.ContentTemplateProperty, new System.Windows.Data.Binding("ContentTemplate")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            shell.AppendChild(content);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = shell };

            // A press shrinks the button to 97 percent over 80 ms, and a release or leave restores
            // it to 100 percent over 170 ms. Leave also undoes the 0.9 hover opacity that
            // MouseEnter sets.
            button.PreviewMouseLeftButtonDown += delegate { AnimateButton(button, 0.97, 80); };
            button.PreviewMouseLeftButtonUp += delegate { AnimateButton(button, 1, 170); };
            button.MouseLeave += delegate { AnimateButton(button, 1, 170); button.Opacity = 1; };
            button.MouseEnter += delegate { if (button.IsEnabled) button.Opacity = 0.9; };
            return button;
        }

        /// <summary>
        /// Returns without animating when the system turns client-area animation off.
        /// SnapshotAndReplace starts the new animation from the current animated scale, so a fast
        /// press and release does not jump. One DoubleAnimation instance drives both axes.
        /// </summary>
        private static void AnimateButton(Button button, double scale, int milliseconds)
        {
            if (!SystemParameters.ClientAreaAnimation) return;
            ScaleTransform transform = button.RenderTransform as ScaleTransform;
            if (transform == null) return;
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            DoubleAnimation animation = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(milliseconds)) { EasingFunction = ease };
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, animation, HandoffBehavior.SnapshotAndReplace);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// An async void method, as an event handler has to be. The order matters: the fade-in runs
        /// first, then the OS and privilege gates, and only then RefreshState, so a failed gate
        /// never queries the driver.
        /// </summary>
        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            if (SystemParameters.ClientAreaAnimation)
            {
                // The content starts 14 pixels low and slides up over 360 ms while the opacity
                // fades from 0 to 1 over 280 ms, both easing out.
                TranslateTransform motion = new TranslateTransform(0, 14);
                contentRoot.RenderTransform = motion;
                contentRoot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
                motion.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(360))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
            else
            {
                contentRoot.Opacity = 1;
            }

            // Stops on any OS version below 6.1, and passes false so the primary button cannot
            // start an install.
            if (Environment.OSVersion.Version < new Version(6, 1))
            {
                ShowError("此现代安装器支持 Windows 7 SP1 及更高版本。旧系统请保留原厂安装方式。", false);
                return;
            }
            // Without the administrator role, the window shows a run-as-administrator message and
            // never calls RefreshState, so installed stays false.
            if (!IsAdministrator())
            {
                ShowError("安装器没有获得管理员权限，请右键选择“以管理员身份运行”。", false);
                return;
            }
            await RefreshState();
        }

        /// <summary>
        /// Calls DriverManager.IsInstalled on a worker thread. Because the await resumes on the UI
        /// thread, the controls can be updated directly afterward.
        /// </summary>
        private async Task RefreshState()
        {
            SetBusy(true, "正在读取设备状态…");
            try
            {
                // The result is written to the installed field, so any failure here leaves the
                // previous value in place.
                installed = await Task.Run(delegate { return DriverManager.IsInstalled(); });
                if (installed)
                {
                    SetState("已安装", "虚拟音频设备已就绪。卸载或更新驱动后建议重新启动电脑。",
                        Color.FromRgb(40, 156, 89));
                    primaryButton.Content = "卸载驱动";
                    // The control-panel button is enabled only when the installed control panel
                    // file exists on disk.
                    secondaryButton.IsEnabled = File.Exists(Payload.InstalledControlPanelPath);
                }
                else
                {
                    SetState("可以安装", "将安装十三Audio音频_播放和十三Audio音频_录音。", accent);
                    primaryButton.Content = "安装驱动";
                    secondaryButton.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                ShowError("无法读取设备状态：" + ex.Message, false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// An async void method, as an event handler has to be. The busy check drops any click that
        /// arrives during work, and the installed flag picks which operation runs.
        /// </summary>
        private async void PrimaryButtonClick(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            if (installed) await UninstallAsync();
            else await InstallAsync();
        }

        /// <summary>
        /// The steps run strictly in order: locate the package, verify it, copy the files, install
        /// the driver, rename the endpoints, then register the uninstall entry. Any exception skips
        /// the remaining steps, leaves installed unchanged and shows an error that allows a retry.
        /// </summary>
        private async Task InstallAsync()
        {
            SetBusy(true, "正在校验原版驱动…");
            try
            {
                // FindPackageRoot runs on the UI thread. Its result is captured by the worker
                // lambdas that follow.
                string sourceRoot = PackageLocator.FindPackageRoot();
                await Task.Run(delegate { PackageIntegrity.Verify(sourceRoot); });

                detailText.Text = "正在准备本地安装文件…";
                string driverRoot = await Task.Run(delegate { return Payload.InstallFiles(sourceRoot); });

                detailText.Text = "正在创建虚拟音频设备…";
                // The bool return decides which success sentence is used further down.
                bool restartRequired = await Task.Run(delegate { return DriverManager.InstallOrRepair(driverRoot); });

                detailText.Text = "正在设置声音设备名称…";
                // A rename that does not succeed is not an exception. It only changes the text of
                // the summary.
                EndpointRenameResult renameResult = await Task.Run(delegate { return AudioEndpointManager.ApplyCustomNames(); });

                await Task.Run(delegate { Payload.RegisterUninstall(); });
                installed = true;
                // For example, if restartRequired is true and renameResult.Success is false, the
                // text becomes the restart-required sentence followed by a newline and
                // renameResult.Warning.
                string summary = restartRequired ? "驱动安装成功。Windows 要求重新启动后完成配置。" :
                    "驱动安装成功。建议重新启动电脑，让所有音频应用重新识别设备。";
                summary += renameResult.Success ? "\n设备名称已设为十三Audio音频_播放 / 十三Audio音频_录音。"
                                               : "\n" + renameResult.Warning;
                SetState("安装完成", summary, Color.FromRgb(40, 156, 89));
                primaryButton.Content = "卸载驱动";
                secondaryButton.IsEnabled = File.Exists(Payload.InstalledControlPanelPath);
            }
            catch (Exception ex)
            {
                ShowError("安装失败：" + ex.Message, true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Removes the driver first and then the registration and files. installed becomes false
        /// only after both steps have finished without throwing.
        /// </summary>
        private async Task UninstallAsync()
        {
            SetBusy(true, "正在移除虚拟音频设备…");
            try
            {
                DriverRemovalResult removal = await Task.Run(delegate { return DriverManager.Uninstall(); });
                await Task.Run(delegate { Payload.UnregisterAndScheduleCleanup(); });
                installed = false;
                string text = removal.RestartRequired ? "设备已移除。请重新启动电脑以完成清理。" :
                    "设备已移除。建议重新启动所有正在使用音频的应用。";
                // A warning is appended on a new line only when it is non-empty, so null and ""
                // add nothing.
                if (!string.IsNullOrEmpty(removal.Warning)) text += "\n" + removal.Warning;
                SetState("已卸载", text, Color.FromRgb(40, 156, 89));
                primaryButton.Content = "安装驱动";
                secondaryButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                ShowError("卸载失败：" + ex.Message, true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Returns silently if the file is missing. UseShellExecute hands the path to the shell,
        /// and a launch failure appears as an error state rather than crashing the window.
        /// </summary>
        private void OpenControlPanel(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(Payload.InstalledControlPanelPath)) return;
            try
            {
                Process.Start(new ProcessStartInfo(Payload.InstalledControlPanelPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("无法打开控制面板：" + ex.Message, true);
            }
        }

        /// <summary>
        /// Disables only the primary button while busy, and leaves the secondary button as it was.
        /// A null or empty message keeps the current detail text.
        /// </summary>
        private void SetBusy(bool value, string message = null)
        {
            busy = value;
            primaryButton.IsEnabled = !value;
            if (value)
            {
                progress.Visibility = Visibility.Visible;
                progress.IsIndeterminate = true;
                if (!string.IsNullOrEmpty(message)) detailText.Text = message;
            }
            else
            {
                progress.IsIndeterminate = false;
                progress.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Always re-enables the primary button. Any caller that needs it disabled, such as
        /// ShowError, must set it after this call.
        /// </summary>
        private void SetState(string status, string detail, Color color)
        {
            statusText.Text = status;
            statusText.Foreground = new SolidColorBrush(color);
            statusBadge.Background = new SolidColorBrush(Color.FromArgb(24, color.R, color.G, color.B));
            detailText.Text = detail;
            primaryButton.IsEnabled = true;
        }

        /// <summary>
        /// Shows the state in red. allowRetry decides whether the primary button stays enabled
        /// after SetState has turned it on.
        /// </summary>
        private void ShowError(string message, bool allowRetry)
        {
            SetState("需要处理", message, Color.FromRgb(215, 61, 57));
            primaryButton.IsEnabled = allowRetry;
        }

        /// <summary>
        /// Checks the current process token for the built-in Administrators role. Under UAC, a
        /// process that is not elevated normally reports false here.
        /// </summary>
        private static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
