/*
 * Creates view models through the shared static Ninject kernel and caches them by view context,
 * token and concrete type. The constructor subscribes to static hubs: show requests resolve a view
 * model through GetFromKernel, hand it to the view host and push the screen onto a stack that
 * NavigateBack reads. Hide requests pop that stack and may clean the CleanOnMain context. Cleaning
 * events call Cleanup on the cached view models of a context and drop them. Dispose detaches the
 * handlers and disposes the kernel, which every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using Ninject;

namespace Mvvm.Core
{
	public abstract class ViewModelLocatorBase : IDisposable, IViewModelLocator, IViewNavigation
	{
		public static StandardKernel Kernel { get; protected set; }

		protected ILog Logger { get; private set; }

		public IViewHost ViewHost
		{
			// Resolved lazily from the kernel on first use, so Kernel must be set before any view
			// or notification is shown.
			get { return _viewHost ?? (_viewHost = Kernel.Get<IViewHost>()); }
		}

		/// <summary>
		/// Maps a requested type to the concrete type to create; unmapped types are created as
		/// themselves.
		/// </summary>
		private readonly Dictionary<Type, Type> _mappings = new Dictionary<Type, Type>();

		private readonly Dictionary<ViewModelKey, ICleanup> _viewModels = new Dictionary<ViewModelKey, ICleanup>();

		private IViewHost _viewHost;

		// The screens shown, the top one last, with their view models.
		private readonly List<KeyValuePair<ScreenChangeMessage, ViewModelBase>> _shownScreens = new List<KeyValuePair<ScreenChangeMessage, ViewModelBase>>();

		/// <summary>
		/// The hubs are static, so an undisposed locator keeps receiving events and stays reachable
		/// through them.
		/// </summary>
		protected ViewModelLocatorBase(ILog logger)
		{
			Logger = logger;
			ViewContextHub.ViewContextCleaning += WhenViewContextIsCleaning;
			ScreenChangerHub.ShowScreenRequested += WhenShowScreenRequested;
			ScreenChangerHub.HideScreenRequested += WhenHideScreenRequested;
			NotificationHub.NotificationSent += WhenNotificationSent;
			WorkingMessage.Logger = Logger;
		}

		public void Dispose()
		{
			ViewContextHub.ViewContextCleaning -= WhenViewContextIsCleaning;
			ScreenChangerHub.ShowScreenRequested -= WhenShowScreenRequested;
			ScreenChangerHub.HideScreenRequested -= WhenHideScreenRequested;
			NotificationHub.NotificationSent -= WhenNotificationSent;
			_viewHost = null;
			// Cleanup disposes the static Kernel, which affects every locator that shares it.
			Cleanup();
		}

		public void Bind<T, T1>() where T : ICleanup where T1 : class, ICleanup, T
		{
			// A repeated binding is ignored, so the first concrete type bound for a type wins.
			if (_mappings.ContainsKey(typeof(T)))
				return;

			_mappings.Add(typeof(T), typeof(T1));
		}

		public T GetFromKernel<T>(ViewContext context, bool newInstance = true, Func<T, ViewContext> onCreateAction = null) where T : ICleanup
		{
			Func<ICleanup, ViewContext> untypedOnCreateAction = null;

			if(onCreateAction != null)
			{
				untypedOnCreateAction = vm =>
				{
					return onCreateAction((T)vm);
				};
			}

			return (T)GetFromKernel(typeof(T), context, newInstance, untypedOnCreateAction);
		}

		public ICleanup GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<ICleanup, ViewContext> onCreateAction = null)
		{
			// A fresh Guid never matches a cached key, so each call creates a new instance.
			// Guid.Empty lets calls with the same context and type share one cached instance.
			var token = newInstance ? Guid.NewGuid() : Guid.Empty;

			var typeForInstance = _mappings.ContainsKey(viewModelType) ? _mappings[viewModelType] : viewModelType;

			var vmKey = new ViewModelKey(context, token, typeForInstance);

			if(_viewModels.ContainsKey(vmKey))
				return _viewModels[vmKey];

			// An Any key hashes by type alone, while stored keys hash by context, token and type,
			// so the dictionary lookup can miss. For example, a cached (Application, Empty, X) is
			// missed by an Any lookup for X. This scan uses Equals, where Any matches any context
			// of the same type.
			if(context == ViewContext.Any)
			{
				foreach(var kvp in _viewModels)
				{
					if(kvp.Key.Equals(vmKey))
					{
						return kvp.Value;
					}
				}
			}

			var vm = (ICleanup)Kernel.Get(typeForInstance);

			if(context == ViewContext.Any)
			{
				if(onCreateAction == null)
					throw new InvalidOperationException("If the ANY context is being used it must provide an on create action that returns the default view context.  The context is not assumed.");

				// An Any request is stored under the context the callback returns rather than
				// under Any.
				vmKey = new ViewModelKey(onCreateAction(vm), token, typeForInstance);
			}
			else if (onCreateAction != null)
				onCreateAction(vm);

			_viewModels.Add(vmKey, vm);

			return vm;
		}

		/// <summary>
		/// Linear search by value; the first matching entry's context is returned, or null if the
		/// view model is not cached.
		/// </summary>
		public ViewContext GetViewContext(ICleanup viewModel)
		{
			if(viewModel == null)
				return null;

			if(_viewModels == null)
				return null;

			foreach(var kvp in _viewModels)
			{
				if(kvp.Value.Equals(viewModel))
				{
					return kvp.Key.Context;
				}
			}

			return null;
		}

		private void WhenShowScreenRequested(object sender, ScreenRequest e)
		{
			OnShowScreenRequested(sender, e);
		}

		protected virtual void OnShowScreenRequested(object sender, ScreenRequest screenRequest)
		{
			// A message without a context is resolved in the Application context.
			var vm = (ViewModelBase)GetFromKernel(screenRequest.Message.GetViewModelType(), screenRequest.Message.ViewContext ?? ViewContext.Application, screenRequest.Message.NewInstance);

			ViewHost.ShowView(screenRequest, vm);

			if (screenRequest.Type == ScreenRequestType.Screen)
			{
				// Removing the message's old entry before adding it moves a reshown screen to the
				// top of the stack instead of duplicating it.
				_shownScreens.RemoveAll(s => s.Key == screenRequest.Message);
				_shownScreens.Add(new KeyValuePair<ScreenChangeMessage, ViewModelBase>(screenRequest.Message, vm));
			}

			screenRequest.Message.OnShow(this, vm, screenRequest.IsReshow);
		}

		private void WhenHideScreenRequested(object sender, ScreenRequest e)
		{
			OnHideScreenRequested(sender, e);
		}

		protected virtual void OnHideScreenRequested(object sender, ScreenRequest screenRequest)
		{
			ViewHost.HideView(screenRequest);

			var message = screenRequest.Message;
			// The context is cleaned only when the hidden screen was tracked, used CleanOnMain,
			// and no remaining shown screen uses CleanOnMain. With two such screens shown, hiding
			// the first cleans nothing and hiding the second cleans.
			if (_shownScreens.RemoveAll(s => s.Key == message) > 0 && message.ViewContext == ViewContext.CleanOnMain
				&& !_shownScreens.Any(s => s.Key.ViewContext == ViewContext.CleanOnMain))
			{
				ViewContextHub.Clean(ViewContext.CleanOnMain);
			}
		}

		/// <summary>
		/// Asks the top screen's view model; unless it handles the request itself, its message is
		/// hidden.
		/// </summary>
		public bool NavigateBack()
		{
			if (_shownScreens.Count == 0)
				return false;

			var top = _shownScreens[_shownScreens.Count - 1];
			var screen = top.Value as ScreenViewModel;
			if (top.Key.IsBackPrevented || (screen != null && !screen.CanNavigateBack()))
				return false;

			var args = new BackNavigationArgs();
			// A top view model that is not a ScreenViewModel skips the callback and is hidden
			// directly. True is returned even when the view model handled the request.
			screen?.OnNavigateBack(args);
			if (!args.Handled)
				top.Key.Hide();
			return true;
		}

		private void WhenNotificationSent(object sender, NotificationRequest notification)
		{
			ViewHost.ShowNotification(notification);
		}

		public virtual void Cleanup()
		{
			foreach(var o in _viewModels.Values)
			{
				if(o != null)
					o.Cleanup();
			}

			_viewModels.Clear();

			if(Kernel != null)
				Kernel.Dispose();

			WorkingMessage.Cleanup();
		}

		private void CleanSpecificContext(ViewContext viewContext)
		{
			var keysToRemove = new List<ViewModelKey>();

			//Clean everything in the specific context
			foreach(var key in _viewModels.Keys.Where(key => key.Context == viewContext))
			{
				_viewModels[key].Cleanup();
				keysToRemove.Add(key);
			}

			//Remove all keys
			foreach(var key in keysToRemove)
			{
				_viewModels.Remove(key);
			}
		}

		private void CleanUpContext(ViewContext viewContext)
		{
			// The Application context cleans every cached view model, whatever its context.
			if(viewContext == ViewContext.Application)
			{
				foreach(var o in _viewModels.Values)
				{
					o.Cleanup();
				}
				_viewModels.Clear();
				return;
			}

			//If main, cleanup this context as well has any context
			if(viewContext == ViewContext.CleanOnMain)
				CleanSpecificContext(ViewContext.Any);

			CleanSpecificContext(viewContext);
		}

		private void WhenViewContextIsCleaning(object sender, ViewContext viewContext)
		{
			CleanUpContext(viewContext);
		}

		/// <summary>
		/// Identifies a cached view model by context, token and concrete type; an Any context
		/// matches any context of the same type.
		/// </summary>
		private class ViewModelKey
		{
			private readonly ViewContext _context;

			public ViewModelKey(ViewContext context, Guid token, Type type)
			{
				if(type == null)
					throw new ArgumentNullException("type");

				_context = context;
				_token = token;
				_type = type;
			}

			private readonly Guid _token;

			private readonly Type _type;

			public ViewContext Context
			{
				get { return _context; }
			}

			public override int GetHashCode()
			{
				// Any keys hash by type only, so they share a hash with other Any keys of that
				// type but not with non-Any keys.
				if(_context == ViewContext.Any)
					return _type.GetHashCode();

				return (_context.GetHashCode() * 397 ^ _token.GetHashCode()) * 397 ^ (_type != null ? _type.GetHashCode() : 0);
			}

			public static bool operator ==(ViewModelKey left, ViewModelKey right)
			{
				return Equals(left, right);
			}

			public static bool operator !=(ViewModelKey left, ViewModelKey right)
			{
				return !Equals(left, right);
			}

			public override bool Equals(object obj)
			{
				if(ReferenceEquals(null, obj))
					return false;
				if(ReferenceEquals(this, obj))
					return true;
				if(obj.GetType() != GetType())
					return false;
				return Equals((ViewModelKey)obj);
			}

			public override string ToString()
			{
				return string.Format("{0}, {1} -- {2}", _context, _type, _token);
			}

			private bool Equals(ViewModelKey other)
			{
				// Each runtime type has a single Type object, so reference comparison is enough.
				// When either side is Any, the token is ignored; otherwise context and token must
				// both match.
				if (!ReferenceEquals(_type, other._type))
					return false;

				if (_context == ViewContext.Any || other.Context == ViewContext.Any)
					return true;

				if(_context == other.Context)
				{
					return _token.Equals(other._token);
				}

				return false;
			}
		}
	}
}
