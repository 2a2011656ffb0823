using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix.Containers
{
	/// <summary>
	/// Hands the items enqueued to the processor in batches, in order, one batch at a time, on the thread pool.
	/// </summary>
	public sealed class BatchProcessingQueue<T>
	{
		readonly Action<IEnumerable<T>> Processor;
		readonly Queue<T> Items = new Queue<T>();
		bool IsProcessing;

		public BatchProcessingQueue(Action<IEnumerable<T>> processor)
		{
			this.Processor = processor;
		}

		public void Enqueue(T item)
		{
			lock(this.Items)
			{
				this.Items.Enqueue(item);
				if(this.IsProcessing)
					return;
				this.IsProcessing = true;
			}
			Task.Run(this.Process);
		}

		void Process()
		{
			while(true)
			{
				T[] batch;
				lock(this.Items)
				{
					if(this.Items.Count == 0)
					{
						this.IsProcessing = false;
						return;
					}
					batch = this.Items.ToArray();
					this.Items.Clear();
				}
				try
				{
					this.Processor(batch);
				}
				catch(Exception error)
				{
					Log.Current.Error(error);
				}
			}
		}
	}
}
