/*
 * Sorts an ObservableCollection in place by sorting a copy, then moving each item to its sorted
 * index, so observers receive Move notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelteRex.Helpers;

public static class Extensions
{
    public	static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison) {
        var sortableList = new List<T>(collection);
        sortableList.Sort(comparison);

        for (int i = 0; i < sortableList.Count; i++) {
            collection.Move(collection.IndexOf(sortableList[i]), i);
        }
    }
}
