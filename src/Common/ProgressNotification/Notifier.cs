/*
 * Tracks the progress of nested work as a stack of scopes, each one a slice of its parent's
 * current step, next to a stack of messages. Every change raises Notified with the top message and
 * the innermost scope's position. PushScope and PushMessage return disposers that pop their stack,
 * so they must be disposed in the reverse order of pushing. SetProgress advances only the
 * innermost scope. Messages from attached notifiers are passed on with this notifier's own
 * progress.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification
{
   /// <summary>A notifier with a stack of messages and nested progress scopes.</summary>
   public sealed class Notifier : INotifier
   {
      private readonly Stack<string> _Messages = new();
      private readonly Stack<Scope> _Scopes = new();

      /// <summary>Initializes a new instance of the <see cref="Notifier"/> class.</summary>
      public Notifier()
      {
         // The root scope spans 0 to 100 in one step and is never popped, so Peek always finds a
         // scope.
         _Scopes.Push( new Scope( 0, 100, 0, 1 ) );
      }

      /// <inheritdoc />
      public event Action<string, double>? Notified;

      /// <inheritdoc />
      public double Progress => _Scopes.Peek().Position;

      /// <inheritdoc />
      public IDisposable PushMessage( string message )
      {
         _Messages.Push( message );
         Notify( message );
         return new Disposer( () => _Messages.Pop() );
      }

      /// <inheritdoc />
      public void SendMessage( string message ) => Notify( message );

      /// <inheritdoc />
      public IDisposable PushScope( double weight ) => PushScope( weight, 0, 1 );

      /// <inheritdoc />
      public IDisposable PushScope( double weight, int start, int count )
      {
         var parent = _Scopes.Peek();
         // Example: a parent at position 20 with a step size of 40, given weight 50 and count 4,
         // gives a child that starts at 20 with size 20 and steps of 5. A count below 1 becomes 1,
         // so StepSize never divides by zero.
         var scope = new Scope( parent.Position, parent.StepSize * weight / 100, start, Math.Max( count, 1 ) );
         _Scopes.Push( scope );
         return new Disposer( () =>
         {
            // Pops the top scope, which is this one only if the scopes pushed after it were
            // disposed first.
            _Scopes.Pop();
            // The finished scope's share of the current step counts as done; a finished outermost scope
            // leaves the notifier at 0 for the next operation.
            if (_Scopes.Count > 1)
               parent.Offset += scope.Size;
         } );
      }

      /// <inheritdoc />
      public void SetProgress()
      {
         var scope = _Scopes.Peek();
         scope.Step++;
         // Child shares added to Offset belong to the step that just ended, which Step now counts
         // in full, so keeping them would count them twice.
         scope.Offset = 0;
         // With no pushed message the event carries an empty text, which lets listeners tell a
         // bare progress step from a message.
         Notify( _Messages.Count > 0 ? _Messages.Peek() : "" );
      }

      /// <inheritdoc />
      public void AttachTo( IEnumerable<INotifier> notifiers )
      {
         foreach (var notifier in notifiers)
            notifier.Notified += Forward;
      }

      /// <inheritdoc />
      public void DetachFrom( IEnumerable<INotifier> notifiers )
      {
         foreach (var notifier in notifiers)
            notifier.Notified -= Forward;
      }

      /// <summary>
      /// The forwarded progress is dropped; listeners see this notifier's own position with the
      /// other notifier's message.
      /// </summary>
      private void Forward( string message, double progress ) => Notify( message );

      private void Notify( string message ) => Notified?.Invoke( message, Progress );

      private sealed class Scope( double start, double size, int step, int count )
      {
         public double Size { get; } = size;
         public int Step { get; set; } = step;
         public double Offset { get; set; }
         public double StepSize => Size / count;
         /// <summary>
         /// Step is capped at count, so extra SetProgress calls stop at the scope's end. Example:
         /// start 20, size 20, count 4, Step 2, Offset 1 gives 20 + 5 × 2 + 1 = 31.
         /// </summary>
         public double Position => start + StepSize * Math.Min( Step, count ) + Offset;
      }

      private sealed class Disposer( Action dispose ) : IDisposable
      {
         public void Dispose() => dispose();
      }
   }
}
