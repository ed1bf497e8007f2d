/*
 * Defers layout: QueueLayout adds to one static queue, and the callback handed to
 * Lifecycle.OnLateUpdate when the class first initializes drains it in order.
 */
using System;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Layout
{
  public static class ILayoutExtensions
  {
    private static readonly Queue<ILayout> layoutQueue = new Queue<ILayout>();

    static ILayoutExtensions()
    {
      Lifecycle.OnLateUpdate(() =>
      {
        while (layoutQueue.TryDequeue(out ILayout layout))
        {
          // Null entries are skipped, and a layout queued twice is laid out twice.
          layout?.PerformLayout();
        }
      });
    }

    public static void QueueLayout(this ILayout layout)
    {
      layoutQueue.Enqueue(layout);
    }

		/// <summary>
		///   Perform layout when the layout's LayoutPerformed event gets triggered.
		/// </summary>
    public static void PerformLayout(this ILayout layout, object sender, EventArgs e)
    {
      layout.PerformLayout();
    }
  }
}
