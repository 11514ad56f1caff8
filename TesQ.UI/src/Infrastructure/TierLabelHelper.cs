namespace TesQ.UI.Infrastructure;

public static class TierLabelHelper
{
    /// <summary>경과 시간 단계를 표시 레이블로 변환</summary>
    public static string GetLabel(int tier) => tier switch
    {
        0 => "활성",
        1 => "보통",
        _ => "정체"
    };
}
