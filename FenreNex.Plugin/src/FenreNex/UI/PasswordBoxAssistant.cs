/*
 * Lets WPF bind a PasswordBox's password two ways through attached properties, since
 * PasswordBox.Password has no dependency property of its own. Setting BindPassword to true hooks
 * HandlePasswordChanged, so typing copies Password into BoundPassword. A change to BoundPassword
 * from the binding source writes back into the box. The private UpdatingPassword flag marks the
 * box while the handler is copying, so that write-back is skipped and the echo does not reset the
 * box mid-edit.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenreNex.UI
{
	public static class PasswordBoxAssistant
	{
		/// <summary>
		/// Default is empty, and changes go through OnBoundPasswordChanged.
		/// </summary>
		public static readonly DependencyProperty BoundPassword =
			DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssistant), new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

		public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false, OnBindPasswordChanged));

		private static readonly DependencyProperty UpdatingPassword =
			DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant));

		private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
            PasswordBox box = d as PasswordBox;
			if (d == null || !GetBindPassword(d))
			{
				return;
			}

			// The handler is detached while Password is assigned so that the assignment does not
			// raise PasswordChanged and loop back into BoundPassword; it is reattached afterwards.
			box.PasswordChanged -= HandlePasswordChanged;

			string newPassword = (string)e.NewValue;

			// True only while HandlePasswordChanged is pushing the box's own text outward, so the
			// value is already in the box.
			if (!GetUpdatingPassword(box))
			{
				box.Password = newPassword;
			}

			box.PasswordChanged += HandlePasswordChanged;
		}

		private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
		{
			// when the BindPassword attached property is set on a PasswordBox,
			// start listening to its PasswordChanged event

			PasswordBox box = dp as PasswordBox;

			if (box == null)
			{
				return;
			}

			bool wasBound = (bool)(e.OldValue);
			bool needToBind = (bool)(e.NewValue);

			// Removing before adding keeps the handler attached at most once when the property is
			// set again.
			if (wasBound)
			{
				box.PasswordChanged -= HandlePasswordChanged;
			}

			if (needToBind)
			{
				box.PasswordChanged += HandlePasswordChanged;
			}
		}

		private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
		{
			var box = sender as PasswordBox;

			// The flag brackets the write so OnBoundPasswordChanged, which this SetBoundPassword
			// triggers at once, sees the update came from the box.
			SetUpdatingPassword(box, true);
			SetBoundPassword(box, box.Password);
			SetUpdatingPassword(box, false);
		}

		public static void SetBindPassword(DependencyObject dp, bool value)
		{
			dp.SetValue(PasswordBoxAssistant.BindPassword, value);
		}

		public static bool GetBindPassword(DependencyObject dp)
		{
			return (bool)dp.GetValue(PasswordBoxAssistant.BindPassword);
		}

		public static string GetBoundPassword(DependencyObject dp)
		{
			return (string)dp.GetValue(BoundPassword);
		}

		public static void SetBoundPassword(DependencyObject dp, string value)
		{
			dp.SetValue(PasswordBoxAssistant.BoundPassword, value);
		}

		private static bool GetUpdatingPassword(DependencyObject dp)
		{
			return (bool)dp.GetValue(UpdatingPassword);
		}

		private static void SetUpdatingPassword(DependencyObject dp, bool value)
		{
			dp.SetValue(PasswordBoxAssistant.UpdatingPassword, value);
		}
	}
}
