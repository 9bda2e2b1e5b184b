namespace MaxQuant2.Properties {
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	public class Resources {
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources() {
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MaxQuant2.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		public static System.Drawing.Bitmap export {
			get {
				object obj = ResourceManager.GetObject("export", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap failed {
			get {
				object obj = ResourceManager.GetObject("failed", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap faltblatt {
			get {
				object obj = ResourceManager.GetObject("faltblatt", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap filterView {
			get {
				object obj = ResourceManager.GetObject("filterView", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap fullRange {
			get {
				object obj = ResourceManager.GetObject("fullRange", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap gridImage {
			get {
				object obj = ResourceManager.GetObject("gridImage", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap helix {
			get {
				object obj = ResourceManager.GetObject("helix", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap invisible {
			get {
				object obj = ResourceManager.GetObject("invisible", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap logImage {
			get {
				object obj = ResourceManager.GetObject("logImage", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap logo {
			get {
				object obj = ResourceManager.GetObject("logo", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap moveCursor {
			get {
				object obj = ResourceManager.GetObject("moveCursor", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap moveLeft {
			get {
				object obj = ResourceManager.GetObject("moveLeft", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap moveRight {
			get {
				object obj = ResourceManager.GetObject("moveRight", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap ok {
			get {
				object obj = ResourceManager.GetObject("ok", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap pdf_icon {
			get {
				object obj = ResourceManager.GetObject("pdf_icon", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap pdf_icon_small {
			get {
				object obj = ResourceManager.GetObject("pdf_icon_small", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap randomCoil {
			get {
				object obj = ResourceManager.GetObject("randomCoil", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap selectCursor {
			get {
				object obj = ResourceManager.GetObject("selectCursor", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap visible {
			get {
				object obj = ResourceManager.GetObject("visible", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap warning {
			get {
				object obj = ResourceManager.GetObject("warning", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
		
		public static System.Drawing.Bitmap zoomCursor {
			get {
				object obj = ResourceManager.GetObject("zoomCursor", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}

		public static System.Drawing.Bitmap zoomInCursor {
			get {
				object obj = ResourceManager.GetObject("zoomInCursor", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}

		public static System.Drawing.Bitmap zoomOutCursor {
			get {
				object obj = ResourceManager.GetObject("zoomOutCursor", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
	}
}
