/*
 * Provides TCP and HTTP remoting channels bound to a given port, plus a helper that delivers
 * delegate calls to remote objects in the background. QueueInvokeD runs a call at once when its
 * target is local; for a transparent proxy it puts the call on a queue keyed by the object's URI,
 * and one background thread per URI drains that queue in order. The two static dictionaries are
 * shared across threads and are always locked queues first, then threads. A failing call drops its
 * URI's entries, raises RemotingCallbackError and ends the worker; the cleanup methods abort
 * workers and discard their queues.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;

namespace Lanralin.Remoting
{
	public class TcpChannel : System.Runtime.Remoting.Channels.Tcp.TcpChannel
	{
		#region private
		/// <summary>
		/// Static helpers build the base constructor arguments, since a constructor initializer
		/// cannot use instance members.
		/// </summary>
		static class pbic
		{
			public static System.Collections.IDictionary props(int n)
			{
				System.Collections.Hashtable props = new System.Collections.Hashtable();
				props["port"] = n;
				return props;
			}
			public static BinaryServerFormatterSinkProvider sprovider()
			{
				var ret = new BinaryServerFormatterSinkProvider();
				// Full lets the server formatter deserialize any type, including object references
				// and delegates sent by clients, which the default Low level rejects.
				ret.TypeFilterLevel = TypeFilterLevel.Full;
				return ret;
			}
		}
		#endregion

		public TcpChannel(int port) :
			base(pbic.props(port),
			new BinaryClientFormatterSinkProvider(),
			pbic.sprovider())
		{
		}
	}

	public class HttpChannel : System.Runtime.Remoting.Channels.Http.HttpChannel
	{
		#region private
		static class pbic
		{
			public static System.Collections.IDictionary props(int n)
			{
				System.Collections.Hashtable props = new System.Collections.Hashtable();
				props["port"] = n;
				return props;
			}
			public static SoapServerFormatterSinkProvider sprovider()
			{
				var ret = new SoapServerFormatterSinkProvider();
				ret.TypeFilterLevel = TypeFilterLevel.Full;
				return ret;
			}
		}
		#endregion
		/// <summary>
		/// Same setup as TcpChannel, but with SOAP formatters over HTTP.
		/// </summary>
		public HttpChannel(int port) :
			base(pbic.props(port),
			new SoapClientFormatterSinkProvider(),
			pbic.sprovider())
		{
		}
	}

	public static class Remoting
	{
		#region QueueInvoke
		// ========================================================
		public delegate void RemotingCallbackErrorHandler(Exception ex, Object n, Delegate d, Object[] p);
		
		public static event RemotingCallbackErrorHandler RemotingCallbackError;
		
		// ------------------------------------------------------
		public static bool QueueInvokeD(Object notify, Delegate d, params Object[] parms)
		{
			// A non-proxy target is invoked synchronously on the caller's thread, so its
			// exceptions reach the caller and not RemotingCallbackError.
			if (!RemotingServices.IsTransparentProxy(notify))// if not remote obj
			{
				d.DynamicInvoke(parms);
				return true;
			}

			if (!(notify is MarshalByRefObject))
			{
				throw new Die("Remoting QueueInvoke: not a remote obj");
			}

			MarshalByRefObject mro = (MarshalByRefObject) notify;

			// Calls are queued under notify's URI, so the delegate must target that same proxy or
			// its calls would be ordered behind another object's.
			if (d.Target != mro)
			{
				throw new Die("Remoting QueueInvoke: Delegate has different obj?!");
			}

			// queue per remote obj
			string uri = RemotingServices.GetObjectUri(mro);
			InvokeQueue queue=null;

			// The cleanup methods take the same two locks in the same order; reversing it in any
			// one place could deadlock.
			lock(ms_queues)
			{
				lock(ms_threads)
				{
					if(!(ms_queues.ContainsKey(uri)))
						ms_queues.Add(uri,new InvokeQueue());

					queue = ms_queues[uri];

					// A worker ends after 60 seconds idle or after a failed call, so a missing or
					// dead thread is replaced and the new one drains the existing queue, including
					// items already waiting.
					if(!ms_threads.ContainsKey(uri) || !ms_threads[uri].IsAlive)
					{
						Thread th = new Thread(ProcessQueueThreadProc);
						if(!(ms_threads.ContainsKey(uri)))
							ms_threads.Add(uri,th);
						else
							ms_threads[uri] = th;
						th.IsBackground = true;
						th.Name = uri;
						th.Start(queue);
					}
				}
			}

			// Pulsing under the queue lock wakes a worker blocked in Monitor.Wait; if none is
			// waiting the pulse is lost, but the worker checks Count before it waits.
			lock(queue)
			{
				queue.Enqueue(new InvokeItem(d,notify,parms));
				Monitor.Pulse(queue);
			}
			return true;
		}

		// ------------------------------------------------------
		// !! this is a patch allowing to clean the queues of objects removed from OrgSrv 
		public static void QueueInvokeCleanup(object notify) 
		{
			QueueInvokeCleanupInternal(notify,true);
		}
		internal static void QueueInvokeCleanupInternal(object notify, bool TerminateThread) 
		{
			if(notify==null)
				return;
			
			string uri = RemotingServices.GetObjectUri(notify as MarshalByRefObject);
			lock(ms_queues)
			{
				lock(ms_threads)
				{
					if(ms_queues.ContainsKey(uri))
						ms_queues.Remove(uri);
				
					if(ms_threads.ContainsKey(uri)) 
					{
						// The worker passes false when cleaning up after its own failure, since it
						// leaves its loop by itself.
						if (TerminateThread)
							ms_threads[uri].Abort();
						ms_threads.Remove(uri);
					}
				}
			}
		}

		// ------------------------------------------------------
		// !! this is a backdor included for OrgSrv, which obviously should shut down
		// !! all the threads and objects it has used when it shuts down
		public static void QueueInvokeCleanupAll() 
		{
			lock(ms_queues)
			{
				lock(ms_threads)
				{
					// Aborting stops each worker even in the middle of a call, and the queued
					// items are dropped with the queues.
					foreach(Thread th in ms_threads.Values)
						th.Abort();
					ms_threads.Clear();
					ms_queues.Clear();
				}
			}
		}

		// ========================================================
		private static Dictionary<string,InvokeQueue> ms_queues = new Dictionary<string,InvokeQueue>();
		/// <summary>
		/// An entry can hold a thread that has already exited until QueueInvokeD replaces it or a
		/// cleanup removes it.
		/// </summary>
		private static Dictionary<string,Thread> ms_threads = new Dictionary<string,Thread>();

		// ------------------------------------------------------
		private class InvokeItem
		{
			internal Delegate m_delegate; 
			/// <summary>
			/// The target is kept so that, on failure, the worker can find the URI to clean up and
			/// pass it to the error handler.
			/// </summary>
			internal Object m_notify; 
			internal Object[] m_parms;

			public InvokeItem(Delegate d, Object n, Object[] p) 
			{
				m_delegate = d; 
				m_parms=p; 
				m_notify=n;
			}
			public void Invoke() 
			{
				m_delegate.DynamicInvoke(m_parms);
			}
		}

		// ------------------------------------------------------
		private class InvokeQueue : Queue<InvokeItem>
		{
		}

		// ------------------------------------------------------
		private static void ProcessQueueThreadProc(object o)
		{
			InvokeQueue queue = (InvokeQueue) o;
			
			while(true)
			{
				InvokeItem invk;
				lock(queue)
				{
					if(queue.Count == 0)
					{
						// Wait releases the lock while blocked and returns false when 60000 ms
						// pass without a pulse, which ends the thread.
						if(!Monitor.Wait(queue,60000))
							break;	// this is a safty - to make sure the thread exits if something goes wrong ..
					}
					invk = queue.Dequeue();
				}
				try {
					// The call runs outside the lock so producers can keep enqueuing while a slow
					// remote call is in progress.
					invk.Invoke();
				}
				catch (Exception e) 
				{
					// The URI's queue and thread entries are removed, so items still in this queue
					// are abandoned and the next QueueInvokeD for the object starts a new queue
					// and thread.
					QueueInvokeCleanupInternal(invk.m_notify,false);
					if (RemotingCallbackError != null)
						RemotingCallbackError(e,invk.m_notify, invk.m_delegate, invk.m_parms);
					// exit the thread - something went really bad with the remoted object
					break;
				}
			}
		}

		#endregion
	}
}
