/*
 * Holds a serializable snapshot of a Performance.Metric's name, current value, average, min, max
 * and update count. ToJson and FromJson use the same lowercase keys, so a report survives a round
 * trip.
 */
using Boomlagoon.JSON;

using ICKJsonSerializable = Princess.Utils.Json.IJsonSerializable;

namespace Princess.Utils.Diagnostics.Reports
{
	public class PerformanceMetricReport : ICKJsonSerializable
	{
		public string Name;	
		public float Value;
		public float Average;
		public float Min;
		public float Max;
		public int UpdateCount;

		public PerformanceMetricReport()
		{
		}

		/// <summary>
		/// Copies the metric's values once; later updates to the metric do not show up here.
		/// </summary>
		public PerformanceMetricReport(Performance.Metric metric)
		{
			Name = metric.Name;
			Value = metric.Value;
			Average = metric.Average;
			Min = metric.Min;
			Max = metric.Max;
			UpdateCount = metric.UpdateCount;
		}
		
		public JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["name"] = Name;
			json["value"] = Value;
			json["average"] = Average;
			json["min"] = Min;
			json["max"] = Max;
			json["updateCount"] = UpdateCount;
			return json;
		}
		
		public void FromJson(JSONObject json)
		{
			// Each cast expects its key to be present with a matching type, as ToJson writes them.
			Name = (string)json["name"];
			Value = (float)json["value"];
			Average = (float)json["average"];
			Min = (float)json["min"];
			Max = (float)json["max"];
			UpdateCount = (int)json["updateCount"];
		}
	}
}
