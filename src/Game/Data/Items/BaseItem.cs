/*
 * Abstract base of all data items. Each takes its Uid from a row's "uid" field and throws if it is
 * empty, while the parameterless constructor uses "INVALID"; HasTag returns false and Init does
 * nothing unless overridden.
 */
using System;
using UnityEngine;
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Utils.MetaData;
using Princess.Game.Data;

namespace Princess.Game.Data.Items
{
	public abstract class BaseItem
	{
		protected BaseItem ()
		{
			Uid = "INVALID";
		}
		
		protected BaseItem (Row row, Catalog catalog)
		{
			Uid = row.TryGetString("uid");
			if (string.IsNullOrEmpty(Uid))
				throw new ArgumentException("Parameter uid cannot be null or empty string", "uid");
		}

		public string Uid { get; private set; }

		public virtual bool HasTag(string tag)
		{
			return false;
		}

		public virtual void Init()
		{
		}
	}
}
