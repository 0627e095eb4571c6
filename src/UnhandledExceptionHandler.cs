using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Drawing.Printing;
using System.Windows;

namespace ApplicationOptimization
{
	/// <summary>
	/// Handler for AppDomain.UnhandledException; each step runs in its own try so a failure in
	/// logging or messaging cannot stop the later steps.
	/// </summary>
	class UnhandledExceptionHandler
	{
		private Microsoft.Extensions.Logging.ILogger<ApplicationOptimization.UnhandledExceptionHandler> _logger;
		private IUserMessagingModel _messages;

		public UnhandledExceptionHandler(Microsoft.Extensions.Logging.ILogger<ApplicationOptimization.UnhandledExceptionHandler> logger, IUserMessagingModel userMessaging)
		{
			_logger = logger;
			_messages = userMessaging;
		}

		public void UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			//Intercept this event to do some logging...
			try
			{
				// ExceptionObject is typed object; a non-Exception throw makes this cast fail,
				// which the surrounding catch absorbs.
				var ex = (Exception)e.ExceptionObject;

				_logger.LogCritical(ex, "Unhandled Exception");
			}
			catch { }

			try
			{
				//...and to get a handle to this event
				//(to replace the OOB process-termination UI with your own)
				_messages.NotifyUser("Critical Error", "Could not start. Please contact support");
			}
			catch { }

			try
			{
				// Runs even when logging and notification failed, so held mutexes are released
				// before the process ends.
				AppMutex.ReleaseAllMutexes();
			}
			catch { }

			//...but log/message/cleanup whatever can be known before continuing with standard error handling!
		}
	}
}
