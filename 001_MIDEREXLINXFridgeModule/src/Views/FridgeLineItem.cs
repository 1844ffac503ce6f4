using Android.Content;
using Android.Widget;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// One row of a fridge screen: the title on the left, then an optional icon, the value and its
	/// units on the right. The icon stays hidden until SetImage is called.
	/// </summary>
	public class FridgeLineItem : XContainerView
	{
		public ILabel TitleText { get; private set; }
		public ILabel DescriptionText { get; private set; }
		public ILabel DescriptionUnitsText { get; private set; }
		public IImageView ItemImage { get; private set; }

		/// <summary>
		/// The row is enabled only while the packet is present and valid. Subclasses call this
		/// first and then read IsEnabled.
		/// </summary>
		public virtual void UpdateFromData (FridgeToAppPacket currentData)
		{
			IsEnabled = currentData != null && currentData.IsValid ();
		}

		public void SetImage (string imageName)
		{
			ItemImage.Image = Image.FromBundle (imageName);
			ItemImage.IsHidden = false;
		}

		public FridgeLineItem (Context context) : base (context)
		{
			TitleText = CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Regular (BrandFont.Medium);
				view.TextColour = BrandColour.LightText;
				view.VerticalGravity = VerticalGravity.Center;
			});

			ItemImage = CreateView<IImageView> (view =>
			{
				view.ScaleMode = ImageScaleMode.AspectFit;
				view.IsHidden = true;
			});

			DescriptionText = CreateView<ILabel> (view =>
			{
				view.TextColour = BrandColour.ThemeColour;
				view.HorizontalGravity = HorizontalGravity.Right;
				view.VerticalGravity = VerticalGravity.Center;
			});

			DescriptionUnitsText = CreateView<ILabel> (view =>
			{
				view.TextColour = BrandColour.ThemeColour;
				view.VerticalGravity = VerticalGravity.Center;
			});

			// The title takes the free width, so the value and units line up on the right.
			var row = new LinearLayout (context) { Orientation = Orientation.Horizontal };
			row.AddView (TitleText.AsNative (), 0, LayoutUtils.MatchParent, layout => layout.Weight = 1);
			row.AddView (ItemImage.AsNative (), 30.dp (), LayoutUtils.MatchParent, layout => layout.RightMargin = Constants.Padding / 2);
			row.AddView (DescriptionText.AsNative (), LayoutUtils.WrapContent, LayoutUtils.MatchParent);
			row.AddView (DescriptionUnitsText.AsNative (), LayoutUtils.WrapContent, LayoutUtils.MatchParent);
			AddView (row, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
		}
	}
}
