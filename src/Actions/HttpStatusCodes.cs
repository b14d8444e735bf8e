/*
 * Parses a comma-separated list of HTTP status codes and inclusive ranges, such as "200, 300-399",
 * into from/to pairs and tests a status code against them. The static validator rejects the whole
 * text if any part is bad. The constructor drops bad parts and keeps the rest.
 */
using System;
using System.Collections.Generic;

namespace Seagull.Integrations.Actions
{
  public class HttpStatusCodes
  {
    /// <summary>
    /// Each entry is a two-element {from, to} array, and a single code is stored as {code, code}.
    /// </summary>
    private List<Int32[]> _successfulStatusCodeRanges = new List<Int32[]>();
    public HttpStatusCodes(String successfulStatusCodes)
    {
      ParseSuccessfulStatusCodes(successfulStatusCodes);
    }

    public static bool IsSuccessfulStatusCodesValid(String successfulStatusCodes)
    {
      var parts = successfulStatusCodes.Split(new[] { ',' });
      try
      {
        foreach (var part in parts)
        {
          if (part.IndexOf('-') >= 0)
          {
            // try parse status code range
            var statusRange = part.Split('-');
            // "1-2-3" splits into three pieces and fails. "-5" gives an empty first piece, so
            // Int32.Parse throws and the catch returns false.
            if (statusRange.Length != 2)
            {
              return false;
            }
            var from = Int32.Parse(statusRange[0].Trim());
            var to = Int32.Parse(statusRange[1].Trim());
            if (from > to)
            {
              return false;
            }
            else
            {
              continue;
            }
          }

          // try parse each status code
          var r = Int32.Parse(part.Trim());
        }
      }
      catch
      {
        return false;
      }

      // Split returns at least one element, so this is true once every part has parsed. An empty
      // input fails earlier because parsing its single empty part throws.
      return parts.Length > 0;
    }

    private void ParseSuccessfulStatusCodes(String successfulStatusCodes)
    {
      var parts = successfulStatusCodes.Split(new[] { ',' });
      foreach (var part in parts)
      {
        try
        {
          if (part.IndexOf('-') >= 0)
          {
            // try parse status code range
            var statusRange = part.Split('-');
            if (statusRange.Length != 2)
            {
              continue;
            }
            var from = Int32.Parse(statusRange[0].Trim());
            var to = Int32.Parse(statusRange[1].Trim());
            // There is no from <= to check here, so a reversed pair such as 300-200 is stored but
            // no code falls inside it.
            _successfulStatusCodeRanges.Add(new[] { from, to });
          }
          else
          {
            // try parse each status code
            var status = Int32.Parse(part.Trim());
            _successfulStatusCodeRanges.Add(new[] { status, status });
          }
        }
        catch
        {
        }
      }
    }

    public bool IsSuccessfulStatusCodes(Int32 statusCode)
    {
      foreach (var statusCodeRange in _successfulStatusCodeRanges)
      {
        // The scan is linear with inclusive bounds. For example, with 200-299 stored, 299 matches
        // and 300 does not.
        if(statusCodeRange[0] <= statusCode && statusCode <= statusCodeRange[1])
        {
          return true;
        }
      }
      return false;
    }
  }
}
