/*
 * Runs file reads and writes on one background thread and hands the results back on the thread
 * that calls Update. ReadFile and WriteFile take a pooled request, queue it and signal the
 * semaphore. The worker drains the queue, fills a pooled result, queues it as complete and waits
 * when the queue is empty. Update runs each callback and then returns the request and the result
 * to their pools, so a callback must not keep either after it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Princess.Utils.Diagnostics;

namespace Princess.Utils.IO
{
	public class FileRequest : IPooledItem
	{
		public string File;
		/// <summary>
		/// Non-null marks a write; null means a read.
		/// </summary>
		public byte[] writeBytes;
		public Action<FileResult> callback;
		
		public FileRequest()
		{
		}

		public void Reset()
		{
			File = string.Empty;
			writeBytes = null;
			callback = null;
		}
	}
	
	public class FileResult : IPooledItem
	{
		public FileRequest request;
		public byte[] readBytes;

		public FileResult()
		{
		}

		public void Reset()
		{
			request = null;
			readBytes = null;
		}
	}

	public class FileIO
	{
		Thread loadingThread;

		Queue<FileRequest> Requests = new Queue<FileRequest>();
		Queue<FileResult> Complete = new Queue<FileResult>();

		/// <summary>
		/// The caller's thread and the worker share these pools, so each access is locked.
		/// </summary>
		Pool<FileRequest> RequestPool = new Pool<FileRequest>(5, delegate{ return new FileRequest(); });
		Pool<FileResult> ResultPool = new Pool<FileResult>(5, delegate{ return new FileResult(); });

		private bool active = true;

		/// <summary>
		/// Released once for each queued request and by Stop, so no signal is lost. A wait that a
		/// signal for an already handled request ends just goes round the loop again.
		/// </summary>
		Semaphore requestsAvailable = new Semaphore(0, int.MaxValue);

		public FileIO()
		{
		}

		public void Start()
		{			
			loadingThread = new Thread(StartThread);
			// The static entry point receives this instance as its argument.
			loadingThread.Start(this);
		}

		public void Stop()
		{
			// The worker finishes its current request before it sees the cleared flag and leaves
			// its loop.
			active = false;

			// make sure the files isn't in a wait state
			requestsAvailable.Release();
		}
		
		public void Update()
		{
			if(Complete.Count <= 0) return;

			while(Complete.Count > 0)
			{
				lock(Complete)
				{
					FileResult result = Complete.Dequeue();
					if(result == null) break;

					if(result.request.callback != null)
					{
						// The callback runs while Complete is locked, so the worker cannot post
						// further results until it returns.
						result.request.callback(result);
					}

					lock(RequestPool)
					{
						RequestPool.Release(result.request);
					}
					lock(ResultPool)
					{
						ResultPool.Release(result);
					}
				}
			}
		}
		
		public void ReadFile(string file, Action<FileResult> callback)
		{
			FileRequest request = null;
			lock(RequestPool)
			{
				request = RequestPool.Acquire();
			}

			request.File = file;
			request.callback = callback;

			lock(Requests)
			{
				Requests.Enqueue(request);
			}

			requestsAvailable.Release();
		}
		
		public void WriteFile(string file, byte[] bytes, Action<FileResult> callback)
		{
			FileRequest request = null;
			lock(RequestPool)
			{
				request = RequestPool.Acquire();
			}

			request.File = file;
			request.callback = callback;
			request.writeBytes = bytes;

			lock(Requests)
			{
				Requests.Enqueue(request);
			}

            requestsAvailable.Release();
		}

		public static void StartThread(object fileIo)
		{
			FileIO thisIo = (FileIO)fileIo;
			thisIo.WorkerThread();
		}

		private void WorkerThread()
		{
			while(active)
			{
				FileRequest request = null;
				if(Requests.Count > 0)
				{
					lock(Requests)
					{
						request = Requests.Dequeue();
						if(request == null)
						{
							Log.Error("FileIO: Error null entry on Requests queue");
						}
					}
				}

				if(request != null)
				{
					// Do Request
					FileResult result = null;
					lock(ResultPool)
					{
						result = ResultPool.Acquire();
					}
					result.request = request;

					try
					{
						// A write with an empty array still counts as a write.
						if(request.writeBytes != null)
						{
							File.WriteAllBytes(request.File, request.writeBytes);
						}
						else
						{
							result.readBytes = File.ReadAllBytes(request.File);
						}
					}
					catch(Exception e)
					{
						// A read that fails leaves readBytes null, and the callback still runs.
						Log.Error("FileIO: Error on " + request.File + ": " + e.Message);
					}
					
					// add result to completed portion
					lock(Complete)
					{
						Complete.Enqueue(result);
					}
				}
				
				if(Requests.Count <= 0)
				{
					requestsAvailable.WaitOne();
				}
			}
		}
	}
}
