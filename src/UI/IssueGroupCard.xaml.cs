/*
 * Collapsible card that groups several issues under one title. The view model derives the accent
 * color and a fatal/warning summary from the whole set. The control builds one IssueRowItem per
 * issue at construction and shows or hides their panel on header clicks, animating the panel's
 * MaxHeight. IssueRowItem lays out a dot, a type label and a description in code, reusing
 * IssueCardViewModel for text and color.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.UI
{
    public partial class IssueGroupCard : UserControl
    {
        /// <summary>
        /// Starts false, so the first header click expands; the chevron, the divider and the panel
        /// visibility all follow this flag.
        /// </summary>
        private bool _expanded;

        public IssueGroupCard(string title, RepairIssue[] issues)
        {
            DataContext = new IssueGroupCardViewModel(title, issues);
            InitializeComponent();
            BuildRows(issues);
        }

        private void BuildRows(RepairIssue[] issues)
        {
            foreach (var issue in issues)
            {
                IssueRowsPanel.Children.Add(new IssueRowItem(issue));
            }
        }

        private void OnHeaderClick(object sender, MouseButtonEventArgs e)
        {
            _expanded = !_expanded;
            ChevronText.Text = _expanded ? "▼" : "▶";
            ExpandDivider.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;

            if (_expanded)
            {
                IssueRowsPanel.Visibility = Visibility.Visible;
                // A collapsed panel reports an ActualHeight of 0, so in that case NaN is passed,
                // and AnimateHeight shows the panel at its natural size instead of animating to 0.
                AnimateHeight(IssueRowsPanel, 0, IssueRowsPanel.ActualHeight > 0 ? IssueRowsPanel.ActualHeight : double.NaN);
            }
            else
            {
                AnimateCollapse(IssueRowsPanel);
            }
        }

        private static void AnimateHeight(FrameworkElement element, double from, double to)
        {
            if (double.IsNaN(to))
            {
                // Passing null removes the MaxHeight animation that a previous collapse left
                // holding its final value of 0; without this the panel would stay clipped to zero
                // height.
                element.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                element.Visibility = Visibility.Visible;
                return;
            }

            // Otherwise MaxHeight grows from the given start to the measured height over 180 ms,
            // easing out.
            element.MaxHeight = from;
            var anim = new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(180)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            element.BeginAnimation(FrameworkElement.MaxHeightProperty, anim);
        }

        private static void AnimateCollapse(FrameworkElement element)
        {
            // Shrinks MaxHeight from the current rendered height to 0 over 150 ms, then collapses
            // the panel on completion; the held 0 stays until the next expand clears it.
            var anim = new DoubleAnimation(element.ActualHeight, 0, new Duration(TimeSpan.FromMilliseconds(150)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            anim.Completed += (sender, args) => element.Visibility = Visibility.Collapsed;
            element.BeginAnimation(FrameworkElement.MaxHeightProperty, anim);
        }
    }

    internal class IssueGroupCardViewModel
    {
        private readonly RepairIssue[] _issues;

        public IssueGroupCardViewModel(string title, RepairIssue[] issues)
        {
            _issues = issues;
            Title = title;
            // Any fatal issue gives the whole group the fatal accent; the background brush is that
            // color at alpha 30.
            var rawColor = issues.Any(i => i.Severity == "fatal") ? "#F44336" : "#FF9800";
            var color = (Color)ColorConverter.ConvertFromString(rawColor);
            AccentBrush = new SolidColorBrush(color);
            AccentBgBrush = new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B));

            var fatals = issues.Count(i => i.Severity == "fatal");
            // Every non-fatal severity counts as a warning. For example, 2 fatal and 3 other
            // issues give "2 项严重问题，3 项警告". With no fatal issues only the warning count appears,
            // which reads 0 for an empty array.
            var warns = issues.Count(i => i.Severity != "fatal");
            Summary = fatals > 0 ? $"{fatals} 项严重问题，{warns} 项警告" : $"{warns} 项警告";
        }

        public string Title { get; }
        public string Summary { get; }
        public string CountText => $"{_issues.Length} 项";
        public SolidColorBrush AccentBrush { get; }
        public SolidColorBrush AccentBgBrush { get; }
    }

    internal class IssueRowItem : UserControl
    {
        public IssueRowItem(RepairIssue issue)
        {
            // Built with no badge action; only the view model's accent brush, type label and
            // description are used.
            var vm = new IssueCardViewModel(issue, false);

            var dot = new Ellipse
            {
                Width = 6, Height = 6,
                Fill = vm.AccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 10, 0)
            };

            // FindResource throws if the application resources lack TextPrimaryBrush or
            // TextSecondaryBrush, so both must exist before any row is built.
            var label = new TextBlock
            {
                Text = vm.TypeLabel,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.FindResource("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 100
            };

            var desc = new TextBlock
            {
                Text = vm.Description,
                FontSize = 12,
                Foreground = (Brush)Application.Current.FindResource("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(8, 0, 16, 0)
            };

            // Fixed 36-pixel rows: the dot and label columns size to content, with the label at
            // least 100 wide. The description takes the remaining width and is cut with an
            // ellipsis when it overflows.
            var grid = new Grid
            {
                Height = 36
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(dot, 0); Grid.SetColumn(label, 1); Grid.SetColumn(desc, 2);
            grid.Children.Add(dot); grid.Children.Add(label); grid.Children.Add(desc);

            Content = grid;
        }
    }
}
