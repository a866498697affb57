/*
 * Shows a bold message followed by three to seven dots that cycle every 750 ms while the control
 * is visible. A hidden twin TextBlock in the same Grid cell always holds the message with seven
 * dots, so the control keeps its widest size and doesn't shift as the dots change. Animation
 * starts when the control becomes visible and stops when it is hidden or unloaded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI
{
	class ContinuousProgressBar : UserControl
	{
		const int MinAnimationPhase = 3;
		const int MaxAnimationPhase = 7;

		bool _animating;
		int _animationGeneration;
		int _animationPhase = MinAnimationPhase;

		string _text;

		public string Text
		{
			set 
			{
				if (_text == value) return;

				_text = value;
				Update();
			}

			get => _text;
		}

		readonly TextBlock tbText, tbTextSizer;

		public ContinuousProgressBar()
		{
			Content = new Grid().AddChildren (
				tbText = new TextBlock { Padding = new (0), FontWeight = FontWeights.Bold }.BindToTheme (TextBlock.ForegroundProperty, "PurpleTextBrush"),
				tbTextSizer = new TextBlock { Padding = new Thickness (0), FontWeight = FontWeights.Bold, Visibility = Visibility.Hidden });

			IsVisibleChanged += ContinuousProgressBar_IsVisibleChanged;
			Unloaded += ContinuousProgressBar_Unloaded;
		}

		async void StartAnimation()
		{
			if (_animating)
				return;
			
			_animating = true;
			int generation = ++_animationGeneration;
			_animationPhase = MinAnimationPhase;

			while (true)
			{
				await Task.Delay (750);
				
				// StopAnimation only clears the flag; the loop ends at its next tick.
				if (!_animating || generation != _animationGeneration) return;

				// After 7 dots the count wraps back to 3.
				if (++_animationPhase > MaxAnimationPhase)
					_animationPhase = MinAnimationPhase;
				
				Update();
			}
		}

		void StopAnimation()
		{
			if (!_animating)
				return;

			_animating = false;
		}

		void Update()
		{
			tbTextSizer.Text = _text + new string ('.', MaxAnimationPhase);
			tbText.Text = _text + new string ('.', _animationPhase);
		}

		void ContinuousProgressBar_IsVisibleChanged (object s, DependencyPropertyChangedEventArgs e)
		{
			if (IsVisible) StartAnimation(); else StopAnimation();
			Update();
		}

		void ContinuousProgressBar_Unloaded (object s, RoutedEventArgs e) => StopAnimation();
	}
}
