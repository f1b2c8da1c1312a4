/*
 * Keeps one process-wide registry of open dialogs and routes open, update and close requests by
 * window name to the window objects that initialize creates. open gives each request a new id and
 * records it in open_dialogs under a lock before passing it to the matching window. dialog_closed
 * and close_dialogs later remove those records. initialize must run before open, update or close,
 * because those methods look up loader_windows by key. A second dialog with a name that is already
 * open is created only if that window allows multiple windows for the given model.
 */
using ShellExtension.ui.confirm_window;
using ShellExtension.ui.error_window;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShellExtension.ui
{
	public sealed class loader
	{
		/// <summary>
		/// The explicit static constructor below stops the type from being marked beforefieldinit,
		/// so this instance is built when the type is first used.
		/// </summary>
		private static readonly loader instance = new loader();
		static loader() { }

		public static loader Instance { get { return instance; } }

		public delegate bool view_close_delegate(dialog_instance instance);
		public delegate bool view_close_no_exit_delegate(dialog_instance instance);
		public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);

		public view_dispatch_delegate_handler view_dispatch_handler = null;

		/// <summary>
		/// initialize is the only place that fills this map; every call site casts the value back
		/// to its concrete window type with as.
		/// </summary>
		private Dictionary<string, object> loader_windows = null;

		/// <summary>
		/// Record shared by the loader and a window object for one dialog. The volatile flags let
		/// other threads read the latest written value without taking a lock.
		/// </summary>
		public class dialog_instance
		{
			public int dialog_id;
			public string dialog_name;
			public System.Windows.Window dialog_window;
			public volatile bool processing_completed;
			public bool processing_successful;
			public int processing_status;
			public volatile bool operation_canceled_dialog_closed;
			public view_close_delegate view_close;
			public view_close_no_exit_delegate view_close_no_exit;

			public dialog_instance(int dialog_id, string dialog_name)
			{
				this.dialog_id = dialog_id;
				this.dialog_name = dialog_name;
				this.dialog_window = null;
				this.processing_completed = false;
				this.processing_successful = false;
				this.processing_status = 0;
				this.view_close = null;
				this.operation_canceled_dialog_closed = false;
			}
		}

		/// <summary>
		/// Every read and write of this list in the class happens inside a lock on
		/// open_dialogs_lock.
		/// </summary>
		private List<dialog_instance> open_dialogs = null;
		private Object open_dialogs_lock = null;

		private volatile int dialog_id = 0;
		/// <summary>
		/// The counter is pre-incremented, so the first id is 1; an id of 0 therefore means no
		/// dialog.
		/// </summary>
		protected int get_dialog_id() { return ++dialog_id; }

		protected bool is_dialog_open(string dialog_name)
		{
			lock (open_dialogs_lock)
			{
				foreach (var d in open_dialogs)
				{
					if (d.dialog_name == dialog_name)
						return true;
				}
			}
			return false;
		}
		protected bool is_dialog_open(int dialog_id)
		{
			lock (open_dialogs_lock)
			{
				foreach (var d in open_dialogs)
				{
					if (d.dialog_id == dialog_id)
						return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Returns the shared record itself, so callers change it after the lock has been released.
		/// </summary>
		protected dialog_instance get_open_dialog(int dialog_id)
		{
			lock (open_dialogs_lock)
			{
				foreach (var d in open_dialogs)
				{
					if (d.dialog_id == dialog_id)
						return d;
				}
			}
			return null;
		}
		/// <summary>
		/// Only confirm_window can resolve a view name to an id. Any other name falls to the
		/// default branch, asserts in debug builds and returns false with dialog_id set to 0.
		/// </summary>
		public bool get_dialog_id(string window_name, string view_name, out int dialog_id)
		{
			dialog_id = 0;
			switch (window_name)
			{
				case "confirm_window":
					return ((loader_windows["confirm_window"] as confirm_window.window).get_dialog_id(view_name, out dialog_id));
				case "system_tray_window":
				default:
					System.Diagnostics.Debug.Assert(false);
					break;
			}
			return false;
		}
		public void dialog_closed(dialog_instance closing_dialog_instance)
		{
			// The flag is set before the lock is taken, so a thread that polls it can see
			// completion just before the entry is removed.
			closing_dialog_instance.processing_completed = true;
			lock (open_dialogs_lock)
			{
				foreach (var d in open_dialogs)
				{
					if (d.dialog_id == closing_dialog_instance.dialog_id)
					{
						open_dialogs.Remove(d);
						// Leaving the loop straight after Remove keeps the enumerator from
						// throwing InvalidOperationException on the changed list.
						break;
					}
				}
			}
		}
		public void close_dialogs()
		{
			dialog_instance[] open_dialog_instances = null;
			// The list is copied under the lock and each view_close runs outside it, so the
			// callbacks can change open_dialogs without breaking this loop. Removing an entry that
			// is already gone does nothing.
			lock (loader.Instance.open_dialogs_lock)
			{
				open_dialog_instances = loader.Instance.open_dialogs.ToArray();
			}
			if (open_dialog_instances.Length > 0)
			{
				foreach (var d in open_dialog_instances)
				{
					if (d.view_close(d))
					{
						lock (loader.Instance.open_dialogs_lock)
						{
							loader.Instance.open_dialogs.Remove(d);
						}
					}
				}
			}
		}

		/// <summary>
		/// returns true if the window has a parameter that can indicate
		/// that the window is part of a operation that allows for multiple windows to be opened
		/// </summary>
		public bool multiple_windows(string window, Dictionary<string, object> model)
		{
			// Only confirm_window can allow more than one window; every other name gives false.
			bool result = false;

			switch (window)
			{
				case "confirm_window":
					result = (loader_windows["confirm_window"] as confirm_window.window).allow_multiple_windows(model);
					break;
				default:
					result = false;
					break;
			}

			return result;
		}


		private loader()
		{
			open_dialogs = new List<dialog_instance>();
			loader_windows = new Dictionary<string, object>();
			this.open_dialogs_lock = new object();
		}
		~loader()
		{

		}

		/// <summary>
		/// Call this exactly once. A second call throws ArgumentException, because Dictionary.Add
		/// rejects keys that already exist. Both windows get the same dispatch handler.
		/// </summary>
		public void initialize(view_dispatch_delegate_handler view_dispatch_handler)
		{
			this.view_dispatch_handler = view_dispatch_handler;
			this.loader_windows.Add("confirm_window", new confirm_window.window(this.view_dispatch_handler));
			this.loader_windows.Add("error_window", new error_window.window(this.view_dispatch_handler));
		}
		public dialog_instance open(string window, Dictionary<string, object> model)
		{
			// For example, if a confirm_window is already open and allow_multiple_windows returns
			// false for this model, open returns null and records nothing.
			if (this.is_dialog_open(window) == true)
			{
				if (this.multiple_windows(window, model) == false)
					return null;
			}

			dialog_instance request = new dialog_instance(this.get_dialog_id(), window);
			// The record is added before the window's open runs, so the window can already find it
			// by id through get_open_dialog.
			lock (this.open_dialogs_lock)
			{
				this.open_dialogs.Add(request);
			}

			switch (window)
			{
				case "confirm_window":
					request = (loader_windows["confirm_window"] as confirm_window.window).open(request, model);
					break;
				case "error_window":
					request = (loader_windows[ "error_window"] as error_window.window).open(request, model);
					break;
				case "system_tray_window":
					System.Diagnostics.Debug.Assert(false);
					break;
				default:
					System.Diagnostics.Debug.Assert(false);
					break;
			}
			return request;
		}
		/// <summary>
		/// Returns null for an unknown id. For names with no handler it asserts and returns the
		/// record unchanged.
		/// </summary>
		public dialog_instance update(int dialog_id, Dictionary<string, object> model)
		{
			dialog_instance upated_dialog = null;

			dialog_instance d = this.get_open_dialog(dialog_id);
			if (d != null)
			{
				switch (d.dialog_name)
				{
					case "confirm_window":
						upated_dialog = (loader_windows["confirm_window"] as confirm_window.window).update(d, model);
						break;
					case "error_window":
						upated_dialog = (loader_windows["error_window"] as error_window.window).update(d, model);
						break;
					case "system_tray_window":
					default:
						upated_dialog = d;
						System.Diagnostics.Debug.Assert(false);
						break;
				}
			}
			return upated_dialog;
		}
		/// <summary>
		/// Only confirm_window dialogs are passed on; an error_window id reaches the default branch
		/// and asserts.
		/// </summary>
		public void close(int dialog_id)
		{
			dialog_instance d = this.get_open_dialog(dialog_id);
			if (d != null)
			{
				switch (d.dialog_name)
				{
					case "confirm_window":
						(loader_windows["confirm_window"] as confirm_window.window).view_close(d);
						break;
					case "system_tray_window":
					default:
						System.Diagnostics.Debug.Assert(false);
						break;
				}
			}
		}
		public void close_no_exit(int dialog_id)
		{
			dialog_instance d = this.get_open_dialog(dialog_id);
			if (d != null)
			{
				switch (d.dialog_name)
				{
					case "confirm_window":
						(loader_windows["confirm_window"] as confirm_window.window).view_close_no_exit(d);
						break;
					default:
						System.Diagnostics.Debug.Assert(false);
						break;
				}
			}
		}
	}
}
