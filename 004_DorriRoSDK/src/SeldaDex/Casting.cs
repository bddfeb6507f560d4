/*
 * Holds one character's casting in a project: the actor name, a photo and a lock state for editing
 * by several users. WPF bindings follow it through PropertyChanged, which only the ActorName and
 * Photo setters raise. CursorType and ActorTextColor are derived from IsEditable.
 */
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;


namespace SeldaDex {
	public class Casting:INotifyPropertyChanged {
		/// <summary>
		/// This is the backing delegate for the explicit event accessors; it stays null until a
		/// handler is added.
		/// </summary>
		PropertyChangedEventHandler propertyChanged;
		public event PropertyChangedEventHandler PropertyChanged {
			add { this.propertyChanged += value; }
			remove { this.propertyChanged -= value; }
		}
		protected void OnPropertyChanged(string name) {
			if(propertyChanged != null) propertyChanged(this, new PropertyChangedEventArgs(name));
		}
		Project project;
		public Project Project { get { return project; } }

		string actorName = "";
		string remoteUserName = "";	// for multi-user editing
		bool editable = true;		// for multi-users editing

		public Casting(Project project) {
			this.project = project;
		}

		public Character Character { get; set; }
		public string ActorName
		{
			get { return actorName; }
			// HasActor and HasNoActor are computed from actorName, so their change events are
			// raised here as well.
			set {
				actorName = value; 
				OnPropertyChanged("ActorName");
				OnPropertyChanged("HasActor");
				OnPropertyChanged("HasNoActor");
			} 
		}
		/// <summary>
		/// The test is against the empty string, so a null ActorName makes HasActor true and
		/// HasNoActor false.
		/// </summary>
		public bool HasActor { get { return actorName != ""; } }
		public bool HasNoActor { get { return actorName == ""; } }

		public string PhotoFile { get; set; }
		public static BitmapSource PhotoUnknown { get; set; }
		BitmapSource photo = null;
		public BitmapSource Photo {
			get { return photo; }
			set
			{
				if(photo != value)
				{
					photo = value;
					OnPropertyChanged("Photo");
				}
			}
		}

		public ProjectScene Scene { get; set; }		// cache

		/**
		 * The name of the remote user who is lockking the object. 
		 * Empty string if no one is locking it.
		 */
		public string RemoteUserName { 
			get { return remoteUserName; } 
			set { remoteUserName = value; } 
		}
		/// <summary>
		/// Setting this raises no PropertyChanged event, so bound CursorType and ActorTextColor
		/// values update only when they are read again.
		/// </summary>
		public bool IsEditable { get { return editable; } set { editable = value; } }

		public Cursor CursorType {
			get { if(IsEditable) return Cursors.Hand; else return Cursors.Arrow; }
		}

		public Brush ActorTextColor {
			get { if(IsEditable) return Brushes.DarkBlue; else return Brushes.Black; }
		}
	}
}
