/*
 * Extends List<T> with Add, AddRange and Clear versions that return the list itself, so calls can
 * be chained. It also converts arrays implicitly and prints its items as quoted, comma-separated
 * text.
 */
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Collections.Generic;
namespace DALTALIX.Script
{
	[ComVisible(true)]
	public class List_COM<T>:List<T> {
		public List_COM():base() {}
		public List_COM(IEnumerable<T> array) : base(array) { }
		public List_COM(params T[] array)
			: base(array) { }
		/// <summary>
		/// Hides List&lt;T&gt;.Add, so calls made through a List&lt;T&gt; reference return void.
		/// </summary>
		public List_COM<T> Add(T value) {
			base.Add(value);
			return this;
		}
		public List_COM<T> AddRange(params T[] values)
		{
			base.AddRange(values);
			return this;
		}
		public List_COM<T> AddRange(IEnumerable<T> values)
		{
			base.AddRange(values);
			return this;
		}
		public List_COM<T> Clear()
		{
			base.Clear();
			return this;
		}
		public static implicit operator List_COM<T>(T[] array)
		{ 
		  return new List_COM<T>(array);
		}
		public override string ToString()
		{
			var builder = new StringBuilder(this.Count*20 + 20);
			foreach (var element in this)
			{
				builder.AppendFormat("\"{0}\", ", element);
			}
			// Removes only the trailing separator: items a and b give "a", "b", and an empty list
			// gives an empty string.
			return builder.ToString().TrimEnd(',',' ');
		}
	}
}
