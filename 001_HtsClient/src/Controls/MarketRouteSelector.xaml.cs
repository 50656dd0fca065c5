/*
 * A WPF user control for choosing a market route that shows itself only while IsDomestic is true.
 * SelectedRoute starts at MarketRoute.SOR and binds two-way by default, so a binding gets the
 * user's choice back without setting Mode. Changing IsDomestic runs a callback that shows or
 * collapses the whole control. Each instance gets its own GroupName when it is built.
 */
namespace HtsClient.Controls;

using System;
using System.Windows;
using System.Windows.Controls;
using HtsClient.Enums;

/// <summary>
/// 시장(주문 경로)을 선택하는 ComboBox 컨트롤.
/// 국내 상품일 때만 표시된다.
/// </summary>
public partial class MarketRouteSelector : UserControl {

    //  의존성 프로퍼티

    /// <summary>현재 선택된 시장</summary>
    public static readonly DependencyProperty SelectedRouteProperty =
        DependencyProperty.Register(nameof(SelectedRoute), typeof(MarketRoute), typeof(MarketRouteSelector),
            new FrameworkPropertyMetadata(MarketRoute.SOR,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>국내 상품 여부 = true 표시, false 숨김</summary>
    public static readonly DependencyProperty IsDomesticProperty =
        DependencyProperty.Register(nameof(IsDomestic), typeof(bool), typeof(MarketRouteSelector),
            new PropertyMetadata(true, OnIsDomesticChanged));

    /// <summary>컴팩트 모드</summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(MarketRouteSelector),
            new PropertyMetadata(false));

    /// <summary>GroupName</summary>
    public static readonly DependencyProperty GroupNameProperty =
        DependencyProperty.Register(nameof(GroupName), typeof(string), typeof(MarketRouteSelector),
            new PropertyMetadata(string.Empty));

    //  프로퍼티

    public bool IsCompact {
        get { return (bool)GetValue(IsCompactProperty); }
        set { SetValue(IsCompactProperty, value); }
    }

    public MarketRoute SelectedRoute {
        // Casting is sound because the property is registered with type MarketRoute, so WPF
        // rejects values of any other type.
        get { return (MarketRoute)GetValue(SelectedRouteProperty); }
        set { SetValue(SelectedRouteProperty, value); }
    }

    public bool IsDomestic {
        // Setting this fires OnIsDomesticChanged through the property metadata, but only when the
        // value actually changes.
        get { return (bool)GetValue(IsDomesticProperty); }
        set { SetValue(IsDomesticProperty, value); }
    }

    public string GroupName {
        get { return (string)GetValue(GroupNameProperty); }
        set { SetValue(GroupNameProperty, value); }
    }

    //  생성자

    public MarketRouteSelector() {
        // The GUID's N format gives 32 hex digits with no hyphens, so the name holds no extra
        // punctuation.
        this.InitializeComponent();

        // 그룹명 자동 생성(화면 내 uniqueness)
        this.GroupName = $"MarketRoute_{Guid.NewGuid():N}";
        // The change callback never runs for IsDomestic's default of true, so the starting
        // visibility is applied here.
        this.UpdateVisibility();
    }

    //  이벤트

    private static void OnIsDomesticChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        ((MarketRouteSelector)d).UpdateVisibility();
    }

    //  메서드

    private void UpdateVisibility() {
        // Collapsed, unlike Hidden, frees the control's layout space.
        this.Visibility = this.IsDomestic ? Visibility.Visible : Visibility.Collapsed;
    }
}
