using System;
using System.Collections.Generic;

namespace Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification
{
   /// <summary>Tells listeners what a long operation is doing and how far it has come.</summary>
   public interface INotifier
   {
      /// <summary>Raised with a message and the progress, from 0 to 100, when either changes.</summary>
      event Action<string, double>? Notified;

      /// <summary>The progress from 0 to 100.</summary>
      double Progress { get; }

      /// <summary>Shows the <paramref name="message"/> until the returned object is disposed.</summary>
      IDisposable PushMessage( string message );

      /// <summary>Shows the <paramref name="message"/> once.</summary>
      void SendMessage( string message );

      /// <summary>Starts a scope of one step that takes <paramref name="weight"/> percent of the current step.</summary>
      IDisposable PushScope( double weight );

      /// <summary>Starts a scope of <paramref name="count"/> steps, at step <paramref name="start"/>, that takes <paramref name="weight"/> percent of the current step.</summary>
      IDisposable PushScope( double weight, int start, int count );

      /// <summary>Advances the current scope by one step.</summary>
      void SetProgress();

      /// <summary>Passes the messages of the <paramref name="notifiers"/> on to this notifier's listeners.</summary>
      void AttachTo( IEnumerable<INotifier> notifiers );

      /// <summary>Stops passing on the messages of the <paramref name="notifiers"/>.</summary>
      void DetachFrom( IEnumerable<INotifier> notifiers );
   }
}
