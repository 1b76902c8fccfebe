// Stand-in for Windows' UI Automation client under Mono on X: the element tree is the X window tree.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Windows.Automation {
	public enum TreeScope { Element = 1, Children = 2, Descendants = 4 }

	public class Condition {
		public static readonly Condition TrueCondition = new Condition();
	}

	public struct AutomationElementInformation {
		public string Name;
		public int NativeWindowHandle;
		public string LocalizedControlType;
	}

	public class AutomationElement {
		delegate int Handler(IntPtr display, IntPtr error);
		[DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport("libX11.so.6")] static extern IntPtr XSetErrorHandler(Handler handler);
		[DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
		[DllImport("libX11.so.6")] static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
		[DllImport("libX11.so.6")] static extern int XFree(IntPtr data);

		// A window that has gone makes an X error, which must not end the process
		static readonly Handler ignore = delegate { return 0; };
		static readonly IntPtr display = Open();
		public static readonly AutomationElement RootElement = new AutomationElement(XDefaultRootWindow(display), 0);
		readonly IntPtr window;
		readonly int depth;

		AutomationElement(IntPtr window, int depth) {
			this.window = window;
			this.depth = depth;
		}

		static IntPtr Open() {
			XSetErrorHandler(ignore);
			IntPtr opened = XOpenDisplay(IntPtr.Zero);
			if (opened == IntPtr.Zero) throw new InvalidOperationException("no X display");
			return opened;
		}

		public AutomationElementInformation Current {
			get {
				AutomationElementInformation current = new AutomationElementInformation();
				IntPtr name;
				current.Name = "";
				if (XFetchName(display, window, out name) != 0 && name != IntPtr.Zero) {
					current.Name = Marshal.PtrToStringAnsi(name);
					XFree(name);
				}
				current.NativeWindowHandle = window.ToInt32();
				// Here the control type is fixed by depth, unlike UI Automation, which reports
				// each element's own type.
				current.LocalizedControlType = depth == 1 ? "window" : "pane";
				return current;
			}
		}

		// The child windows, in stacking order; with Descendants each is followed by its own
		public List<AutomationElement> FindAll(TreeScope scope, Condition condition) {
			List<AutomationElement> found = new List<AutomationElement>();
			IntPtr root, parent, children;
			int count;
			// Here the condition is ignored, unlike UI Automation, which returns only matching
			// elements. Any scope but Descendants gives only the children.
			if (XQueryTree(display, window, out root, out parent, out children, out count) == 0) return found;
			for (int i = 0; i < count; i++) {
				AutomationElement child = new AutomationElement(Marshal.ReadIntPtr(children, i * IntPtr.Size), depth + 1);
				found.Add(child);
				if (scope == TreeScope.Descendants) found.AddRange(child.FindAll(scope, condition));
			}
			if (children != IntPtr.Zero) XFree(children);
			return found;
		}
	}
}
