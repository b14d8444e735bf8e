/*
 * Keeps counter data sets created through CounterDataSetManager, keyed by the last slash-separated
 * segment of each counter's full path. Add and Clear register data sets with the manager and
 * remove them; SetValue, ResetValue, Increment and Decrement look a data set up by its short key
 * and update it. On an empty dictionary these updates return quietly, and unknown names are only
 * logged, so a counter must be added before it records anything. Add, Clear and ToList take
 * _dictionaryLock; the other members read the concurrent dictionary directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Seagull.Framework.Logging;
using Seagull.Performance.CounterDataSets;
using System.Configuration;
using System.Linq;

namespace Seagull.Integrations
{
  public class PerformanceCounterDictionary
  {
    private Object _dictionaryLock = new Object();
    /// <summary>
    /// Maps short key to data set; the data set's Name keeps the full path.
    /// </summary>
    private ConcurrentDictionary<string, CounterDataSet> _counters = new ConcurrentDictionary<string, CounterDataSet>();
    private static Log _log = new Log();

    public PerformanceCounterDictionary()
    {
    }

    //===========================================================================================================
    // Accessors
    //===========================================================================================================
    public int Count
    {
      get { return _counters.Count; }
    }

    //===========================================================================================================
    // Methods
    //===========================================================================================================
    public void SetValue(string name, long rawValue)
    {
      // Failures from the lookup or from AddRecord are caught and only traced, so callers never
      // see them.
      try
      {
        //If there are no performance counters in the dictionary, exit method.
        if (_counters.Count == 0)
          return;

        CounterDataSet counter;
        if (!_counters.TryGetValue(name, out counter))
          _log.Warning("Error: Could not set performance counter value because it was not found in the cache. Name: {0}: Count: {1}", name, _counters.Count.ToString());
        else
        {
          _log.Trace("Set performance counter: Name: {0}, Value: {1}", counter.Name, rawValue.ToString());

          // Add new record
          counter.AddRecord(rawValue);
        }
      }
      catch (Exception ex)
      {
        _log.Trace("Error: Unable to update performance counter '{0}'. This is typically due to the performance counter not existing in the dictionary. Details: {1}", name, ex.Message);
      }
    }

    public void ResetValue(string name)
    {
      //If there are no performance counters in the dictionary, exit method.
      if (_counters.Count == 0)
        return;

      // Reset the counter
      CounterDataSet counter;
      // There is no try block here, unlike SetValue, so an exception from Clear reaches the
      // caller.
      if (!_counters.TryGetValue(name, out counter))
        _log.Warning("Error: Could not reset performance counter value because it was not found in the cache. Name: {0}: Count: {1}", name, _counters.Count.ToString());
      else
        counter.Clear();
    }

    public void Increment(string name)
    {
      try
      {
        //If there are no performance counters in the dictionary, exit method.
        if (_counters.Count == 0)
          return;

        CounterDataSet counter;
        // A missing counter is logged at Trace here and in Decrement, but at Warning in SetValue
        // and ResetValue.
        if (!_counters.TryGetValue(name, out counter))
          _log.Trace("Error: Could not increment performance counter value because it was not found in the cache. Name: {0}, Count: {1}", name, _counters.Count.ToString());
        else
        {
          _log.Trace("Increment performance counter: Name: {0}", counter.Name);

          // Increment full data set
          counter.Increment();
        }
      }
      catch (Exception ex)
      {
        _log.Trace("Error: Unable to increment performance counter '{0}' Details: {1}", name, ex.Message);
      }
    }

    public void Decrement(string name)
    {
      try
      {
        //If there are no performance counters in the dictionary, exit method.
        if (_counters.Count == 0)
          return;

        CounterDataSet counter;
        if (!_counters.TryGetValue(name, out counter))
          _log.Trace("Error: Could not decrement performance counter value because it was not found in the cache. Name: {0}, Count: {1}", name, _counters.Count.ToString());
        else
        {
          _log.Trace("Decrement performance counter: Name: {0}", counter.Name);

          // Decrement full data set
          counter.Decrement();
        }
      }
      catch (Exception ex)
      {
        _log.Trace("Error: Unable to decrement performance counter '{0}' Details: {1}", name, ex.Message);
      }
    }

    public void Add(string basePath, string counterName)
    {
      // For example, basePath Integrations/Orders and counterName Processed give
      // Integrations/Orders/Processed, which is stored under the key Processed.
      string fullPath = basePath + "/" + counterName;
      Add(fullPath);
    }

    public void Add(string counterName)
    {
      lock (this._dictionaryLock)
      {
        _log.Trace("Adding performance counter {0}.", counterName);
        //Call create method
        CounterDataSet counter = CounterDataSetManager.CreateNewCounterDataSet(counterName);
        //default to 100 if the appSetting doesn't exist
        int numberofRecords = 100;
        // MaxDataSetRecords caps the records each data set keeps. It is 100 when the setting is
        // missing or empty, and a non-numeric value makes Int32.Parse throw out of Add.
        if (!(string.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxDataSetRecords"])))
        {
          numberofRecords = Int32.Parse(ConfigurationManager.AppSettings["MaxDataSetRecords"]);
        }
        counter.MaxNumberOfRecordsToKeep = numberofRecords;

        // Only the last path segment becomes the key, so two counters ending in the same name
        // share one slot and the later one replaces the earlier.
        string counterKey = counterName.Split('/').Last();
        _counters[counterKey] = counter;
      }
    }

    public void CopyFrom(PerformanceCounterDictionary source)
    {
      //Clear the current list
      _counters.Clear();
      // Local entries are dropped without calling RemoveCounterDataSet. Each source counter is
      // then added again by its full name, which recomputes its key and reads MaxDataSetRecords
      // again.
      foreach (var c in source._counters)
      {
        Add(c.Value.Name);
      }
    }

    public void Clear()
    {
      // The parameterless form also removes every data set from CounterDataSetManager.
      bool removeCounters = true;
      Clear(removeCounters);
    }

    public void Clear(bool removeCounters)
    {
      lock (this._dictionaryLock)
      {
        // With removeCounters false, the manager keeps its data sets and only this dictionary
        // forgets them.
        if(removeCounters)
          foreach (var c in _counters)
          {
            _log.Trace("Removing performance counter {0}.", c.Key);
            CounterDataSetManager.RemoveCounterDataSet(c.Value.Name);
          }

        _counters.Clear();
      }
    }

    public bool Exists(string name)
    {
      //If there are no performance counters in the dictionary, exit method.
      if (_counters.Count == 0)
        return false;

      CounterDataSet counter;
      if (!_counters.TryGetValue(name, out counter))
        return false;
      else
        return true;
    }

    public List<string> ToList()
    {
      bool includePath = false;
      return ToList(includePath);
    }

    public List<string> ToList(bool includePath)
    {
      lock (this._dictionaryLock)
      {
        List<string> list = new List<string>();
        // includePath picks full names instead of short keys; the list is a new copy built under
        // the lock.
        foreach (var c in _counters)
          list.Add((includePath)? c.Value.Name : c.Key);

        return list;
      }
    }
    //Convert the counter name to full name path
    public string ToFullPath(string name)
    {
      //If the counter is not in the dictionary, exit method.
      if (!Exists(name))
        return string.Empty;
      
      CounterDataSet counter;
      // Gives an empty string for unknown names; otherwise the stored full path, such as
      // Integrations/Orders/Processed for the key Processed.
      if (!_counters.TryGetValue(name, out counter))
        return string.Empty;
      else
        return counter.Name;
    }
  }
}
