/*
 * Describes a timed zone: its name, start time, length, frame number and a list of metric
 * snapshots. ToJson writes the metrics as a JSON array of PerformanceMetricReport objects, and
 * FromJson rebuilds them one by one.
 */
using System.Collections.Generic;
using Boomlagoon.JSON;

using ICKJsonSerializable = Princess.Utils.Json.IJsonSerializable;

namespace Princess.Utils.Diagnostics.Reports
{
	public class PerformanceZoneReport : ICKJsonSerializable
	{
		public string Name;	
		public float StartTime;
		public float Length;
		public long Frame;
		public List<PerformanceMetricReport> Metrics = new List<PerformanceMetricReport>();

		public JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["name"] = Name;
			json["start"] = StartTime;
			json["length"] = Length;
			json["frame"] = Frame;
			JSONArray metrics = new JSONArray();
			foreach (PerformanceMetricReport report in Metrics)
			{
				metrics.Add(report.ToJson());
			}
			json["metrics"] = metrics;
			return json;
		}
		
		public void FromJson(JSONObject json)
		{
			Name = (string)json["name"];
			StartTime = (float)json["start"];
			Length = (float)json["length"];
			Frame = (long)json["frame"];
			// Reading expects "metrics" to be an array whose elements are JSON objects in the
			// format PerformanceMetricReport.ToJson writes.
			JSONArray metrics = (JSONArray)json["metrics"];
			foreach (JSONValue value in metrics)
			{
				PerformanceMetricReport report = new PerformanceMetricReport();
				report.FromJson((JSONObject)value);
				// Adds to the existing list without clearing it, so reading into an instance that
				// already has metrics keeps the old ones.
				Metrics.Add(report);
			}
		}
	}
}
