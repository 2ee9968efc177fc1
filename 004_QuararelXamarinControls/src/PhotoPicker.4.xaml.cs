using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quararel.Xamarin.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PhotoPicker : PrimaryControlBase
	{
		ContentView _multiPhotoView;
	
		StackLayout _multiPhotoContainer;


		#region Initialization
		public PhotoPicker()
		{
			InitializeComponent();
		}
		#endregion

		/// <summary>
		/// Registered with no default, so the command is null until it is bound.
		/// </summary>
		public static readonly BindableProperty OpenPhotoCommandProperty =
		   BindableProperty.Create(propertyName: nameof(OpenPhotoCommand),
								   returnType: typeof(Command),
		 declaringType: typeof(PhotoPicker));

		/// <summary>
		/// The property is registered as Command, but the getter casts to Command&lt;dynamic&gt;.
		/// Assigning a plain Command makes the getter throw an InvalidCastException.
		/// </summary>
		public Command<dynamic> OpenPhotoCommand
		{
			get => (Command<dynamic>)GetValue(OpenPhotoCommandProperty);
			set => SetValue(OpenPhotoCommandProperty, value);
		}

		public static readonly BindableProperty AddTakePhotoCommandProperty =
			BindableProperty.Create(propertyName: nameof(AddTakePhotoCommand),
									returnType: typeof(Command),
									declaringType: typeof(PhotoPicker));

		public Command<dynamic> AddTakePhotoCommand
		{
			get => (Command<dynamic>)GetValue(AddTakePhotoCommandProperty);
			set => SetValue(AddTakePhotoCommandProperty, value);
		}

		public static readonly BindableProperty AddSelectPhotoCommandProperty =
			BindableProperty.Create(propertyName: nameof(AddSelectPhotoCommand),
									returnType: typeof(Command),
									declaringType: typeof(PhotoPicker));

		public Command<dynamic> AddSelectPhotoCommand
		{
			get => (Command<dynamic>)GetValue(AddSelectPhotoCommandProperty);
			set => SetValue(AddSelectPhotoCommandProperty, value);
		}


		public static readonly BindableProperty ImageListProperty =
		   BindableProperty.Create(propertyName: nameof(ImageList),
								   returnType: typeof(MULTI_IMAGE_HEADER[]),
		 declaringType: typeof(PhotoPicker),
		 propertyChanged: (bindableObject, oldValue, newValue) =>
		 {

		 });

		 /// <summary>
		 /// Gets or sets the image list.
		 /// </summary>
		 /// <value>The image list.</value>
		public MULTI_IMAGE_HEADER[] ImageList
		{
			get => (MULTI_IMAGE_HEADER[])GetValue(ImageListProperty);
			set => SetValue(ImageListProperty, value);
		}

		 public static readonly BindableProperty DeletePhotoCommandProperty =
		   BindableProperty.Create(propertyName: nameof(DeletePhotoCommand),
								   returnType: typeof(Command),
		 declaringType: typeof(PhotoPicker));

		 /// <summary>
		 /// Gets or sets the delete photo command.
		 /// </summary>
		 /// <value>The delete photo command.</value>
		public Command<dynamic> DeletePhotoCommand
		{
			get => (Command<dynamic>)GetValue(DeletePhotoCommandProperty);
			set => SetValue(DeletePhotoCommandProperty, value);
		}

		public static readonly BindableProperty PhotoSelectedCommandProperty =
			BindableProperty.Create(propertyName: nameof(PhotoSelectedCommand),
									returnType: typeof(Command),
									declaringType: typeof(PhotoPicker));

		public Command<dynamic> PhotoSelectedCommand
		{
			get => (Command<dynamic>)GetValue(PhotoSelectedCommandProperty);
			set => SetValue(PhotoSelectedCommandProperty, value);
		}

		public static readonly BindableProperty EditPhotoCommandProperty =
			BindableProperty.Create(propertyName: nameof(EditPhotoCommand),
									returnType: typeof(Command),
									declaringType: typeof(PhotoPicker));

		public Command<dynamic> EditPhotoCommand
		{
			get => (dynamic)GetValue(EditPhotoCommandProperty);
			set => SetValue(EditPhotoCommandProperty, value);
		}


		#region Base Overrides
		protected override void  UpdateValues()
		{
			base.UpdateValues();
			
			// A new multi-photo view is created only when there is at least one header. A null or
			// empty list keeps whatever view was built earlier.
			if (ImageList != null)
			{
				if (ImageList.Length > 0)
				{
					// This throws if the template's root is not a ContentView or its content is
					// not a StackLayout.
					this._multiPhotoView = (ContentView)this.MultiPhotoTemplate.CreateContent();
					this._multiPhotoContainer = (StackLayout)this._multiPhotoView.Content;
				}	
			}

		}
		#endregion

		#region Templates
		/// <summary>
		/// Creates the template of a single photo: the thumbnail, which raises
		/// <see cref="PhotoSelectedCommand"/> when tapped, and a delete button
		/// that raises <see cref="DeletePhotoCommand"/>.
		/// </summary>
		DataTemplate CreateMultiPhotoItemTemplate()
		{
			return new DataTemplate(() =>
			{
				// Built fresh for each item. The item's binding context is one image header, so
				// "." binds the header itself as the image source and as the command parameter.
				var grid = new Grid
				{
					Style = FindStyle("MultiPhotoGridStyle")
				};
				// Columns split 8:2 and rows 2:8, so the delete button in column 1, row 0 takes
				// the top-right fifth by fifth of the cell. The image spans both rows and columns
				// underneath it.
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8, GridUnitType.Star) });

				var image = new Image();
				Grid.SetColumnSpan(image, 2);
				Grid.SetRowSpan(image, 2);
				image.Style = FindStyle("MultiPhotoImageStyle");
				image.SetBinding(Image.SourceProperty, new Binding("."));

				var tapGesture = new TapGestureRecognizer();
				// The source is set to this control because the item's binding context is the
				// header. Without it the path would be looked up on the header and the tap would
				// have no command.
				tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(PhotoSelectedCommand), source: this));
				tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				image.GestureRecognizers.Add(tapGesture);
				grid.Children.Add(image);

				var deleteButton = new Button();
				Grid.SetColumn(deleteButton, 1);
				// This binds to the control for the same reason as the tap command. The parameter
				// is the header whose button was pressed.
				deleteButton.SetBinding(Button.CommandProperty, new Binding(nameof(DeletePhotoCommand), source: this));
				deleteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
				deleteButton.Text = "X";
				deleteButton.Style = FindStyle("MultiPhotoDeleteButtonStyle");
				grid.Children.Add(deleteButton);

				return grid;
			});
		}

		Style FindStyle(string key)
		{
			// Local resources are checked before application resources, so a style defined on this
			// control overrides a global style with the same key.
			if (Resources != null && Resources.TryGetValue(key, out object value))
				return (Style)value;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return (Style)value;
			// When neither dictionary has the key, null is returned, and the element keeps its
			// default style.
			return null;
		}
		#endregion
	}
}
