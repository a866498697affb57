/*
 * Caps the space offered to the wrapped child during measure, so a child that is offered unlimited
 * room is measured against the configured width and height limits instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI
{
	/// <summary>
	/// This class is like a decorator, but imposes width and height limits when
	/// calculating size for any wrapped control
	/// </summary>
	class MeasureLimiter : Decorator
	{
		/// <summary>
		/// Both limits default to Double.MaxValue, which imposes no cap, and AffectsMeasure
		/// re-measures the child when either limit changes.
		/// </summary>
		public static readonly DependencyProperty MeasureWidthLimitProperty =
			DependencyProperty.Register("MeasureWidthLimitProperty", typeof(double), typeof(MeasureLimiter),
				new FrameworkPropertyMetadata(Double.MaxValue, FrameworkPropertyMetadataOptions.AffectsMeasure));

		public static readonly DependencyProperty MeasureHeightLimitProperty =
			DependencyProperty.Register("MeasureHeightLimitProperty", typeof(double), typeof(MeasureLimiter),
				new FrameworkPropertyMetadata(Double.MaxValue, FrameworkPropertyMetadataOptions.AffectsMeasure));

		public double MeasureWidthLimit
		{
			get { return (double)GetValue(MeasureWidthLimitProperty); }
			set { SetValue(MeasureWidthLimitProperty, value); }
		}

		public double MeasureHeightLimit
		{
			get { return (double)GetValue(MeasureHeightLimitProperty); }
			set { SetValue(MeasureHeightLimitProperty, value); }
		}

		/// <summary>
		/// Example: an offered size of 800 by infinity with a height limit of 300 measures the
		/// child at 800 by 300, while a smaller offer passes through unchanged.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			// Set constraint to Measure Width or Height Limits if set
			if (constraint.Width > MeasureWidthLimit)
				constraint.Width = MeasureWidthLimit;

			if (constraint.Height > MeasureHeightLimit)
				constraint.Height = MeasureHeightLimit;

			return base.MeasureOverride(constraint);
		}
	}
}
