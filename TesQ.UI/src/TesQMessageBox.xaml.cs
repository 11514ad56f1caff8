/*
 * Replaces the standard WPF message box with a themed modal window. Show builds the dialog,
 * centers it on the active window, blocks in ShowDialog, then returns the result stored in
 * _result. The constructor sets the text, shows one icon and adds buttons with the primary action
 * last, so Enter can press it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TesQ.UI;

/// <summary>
/// TesQ 테마가 적용된 커스텀 MessageBox.
/// WPF 기본 MessageBox 대신 사용하여 일관된 UI를 제공합니다.
/// </summary>
public partial class TesQMessageBox : Infrastructure.BaseModalWindow
{
    /// <summary>
    /// Stays None when the window closes without a button click, and Show then returns None.
    /// </summary>
    private MessageBoxResult _result = MessageBoxResult.None;

    private TesQMessageBox(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        InitializeComponent();

        MessageText.Text = message;
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "TesQ" : title;

        SetIcon(icon);
        CreateButtons(buttons, icon);
    }

    /// <summary>
    /// 커스텀 메시지 상자를 표시하고 사용자 선택 결과를 반환합니다.
    /// WPF MessageBox.Show()와 동일한 시그니처를 가져 코드 변경을 최소화합니다.
    /// </summary>
    public static MessageBoxResult Show(
        string message,
        string title = "TesQ",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
    {
        var dialog = new TesQMessageBox(message, title, buttons, icon);

        // 현재 활성 창에 Owner 설정하여 중앙 배치
        var owner = Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w is not TesQMessageBox);

        // The owner is the first active window that is not another message box; when no window is
        // active, the dialog keeps its default startup location.
        if (owner != null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();
        // ShowDialog blocks until Close, so _result already holds the clicked button's value here.
        return dialog._result;
    }

    #region Icon

    private void SetIcon(MessageBoxImage icon)
    {
        switch (icon)
        {
            case MessageBoxImage.Information:
                IconInfo.Visibility = Visibility.Visible;
                break;
            case MessageBoxImage.Question:
                IconQuestion.Visibility = Visibility.Visible;
                break;
            case MessageBoxImage.Warning:
                IconWarning.Visibility = Visibility.Visible;
                break;
            case MessageBoxImage.Error:
                IconError.Visibility = Visibility.Visible;
                break;
            // None, and any value without its own case, collapses the whole icon area instead of
            // showing one icon.
            default:
                // None: 아이콘 영역 숨김
                IconArea.Visibility = Visibility.Collapsed;
                break;
        }
    }

    #endregion

    #region Buttons

    private void CreateButtons(MessageBoxButton buttonType, MessageBoxImage icon)
    {
        // Buttons are added left to right with the primary one last; YesNoCancel gives Cancel, No,
        // Yes. An unmatched value adds no buttons, leaving Enter with nothing to press.
        switch (buttonType)
        {
            case MessageBoxButton.OK:
                AddButton("확인", MessageBoxResult.OK, isPrimary: true);
                break;

            case MessageBoxButton.OKCancel:
                AddButton("취소", MessageBoxResult.Cancel, isPrimary: false);
                AddButton("확인", MessageBoxResult.OK, isPrimary: true);
                break;

            case MessageBoxButton.YesNo:
                AddButton("아니오", MessageBoxResult.No, isPrimary: false);
                AddButton("예", MessageBoxResult.Yes, isPrimary: true);
                break;

            case MessageBoxButton.YesNoCancel:
                AddButton("취소", MessageBoxResult.Cancel, isPrimary: false);
                AddButton("아니오", MessageBoxResult.No, isPrimary: false);
                AddButton("예", MessageBoxResult.Yes, isPrimary: true);
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult result, bool isPrimary)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 72,
            Height = 30,
            Padding = new Thickness(16, 0, 16, 0),
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)FindResource("ActionButtonStyle")
        };

        if (isPrimary)
        {
            button.Background = (Brush)FindResource("Brush.Accent");
            button.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            button.Background = (Brush)FindResource("Brush.Bg.Overlay");
        }

        // The lambda captures this button's result, so each button closes the dialog with its own
        // value.
        button.Click += (_, _) =>
        {
            _result = result;
            Close();
        };

        ButtonPanel.Children.Add(button);
    }

    #endregion

    #region Keyboard

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Enter raises Click on the last button in the panel, which CreateButtons makes the
        // primary action, e.g. Yes for YesNo; the event is marked handled so the base handler
        // doesn't also see it.
        if (e.Key == Key.Enter)
        {
            // Enter 키 입력 시 마지막 버튼(주 동작 버튼)의 결과 사용
            if (ButtonPanel.Children.Count > 0 &&
                ButtonPanel.Children[^1] is Button lastButton)
            {
                lastButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
                return;
            }
        }

        // Other keys, and Enter when the panel has no button, go to the base window's handling.
        base.OnKeyDown(e);
    }

    #endregion
}
