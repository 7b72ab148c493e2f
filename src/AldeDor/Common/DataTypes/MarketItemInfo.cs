/*
 * Holds one market item as typed properties plus an ExpandoObject bag for any other keys, with a
 * case-insensitive string indexer that sends each key to a matching property, converting the
 * value, or else into that bag. MergeFrom and the two From factories feed data through the
 * indexer, while ToStringAll, ToStringForAI and GetDigest read it back out as text or an MD5 key.
 * History keeps one letter per filter, uppercase for pass and lowercase for fail, written by
 * MarkFilter and read by CheckFilterPass. Equality runs a tiny interpreter over a static C# syntax
 * tree set by SetComparerDsl that calls __TEST_FUNC_ methods, which mark the left item's History.
 * Until SetComparerDsl is called, Equals returns false.
 */
using Azure;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Common.DataTypes
{
	public class MarketItemInfo
	{
		/// <summary>
		/// カスタムダイジェスト計算関数を指定可能にする。
		/// 指定しない場合はデフォルトでUrlから計算する。
		/// </summary>
		private Func<MarketItemInfo, string> _DigestSourceResolver;

		/// <summary>
		/// ダイジェストの計算元を差し替える。
		/// </summary>
		public void DigestSourceResolver(Func<MarketItemInfo, string> _resolver)
		{
			// Replaces any earlier resolver; passing null makes GetDigest fall back to Url again.
			_DigestSourceResolver = _resolver;
		}

		/// <summary>
		/// Hashes the resolver's string, or Url when no resolver is set, as UTF-8 with MD5 and
		/// writes the 16 bytes as 32 lowercase hex digits, so equal sources always give equal
		/// digests; a resolver returning null makes GetBytes throw.
		/// </summary>
		public string GetDigest()
		{
			string digestSource = string.Empty;
			if (_DigestSourceResolver != null)
			{
				digestSource = _DigestSourceResolver(this);
			}
			else
			{
				digestSource = Url;
			}

			using var md5 = MD5.Create();
			var bytes = System.Text.Encoding.UTF8.GetBytes(digestSource);
			var hash = md5.ComputeHash(bytes);
			var sb = new StringBuilder();
			foreach (var b in hash)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// 履歴上で、指定フィルタの最後のマークが大文字（通過）かどうかを判定する。
		/// </summary>
		public bool CheckFilterPass(char filterChar)
		{
			// An empty history means the filter never ran, which counts as not passed.
			if (string.IsNullOrEmpty(History))
			{
				return false;
			}

			var upper = char.ToUpperInvariant(filterChar);
			var lower = char.ToLowerInvariant(filterChar);
			// Only the latest mark of either case counts: for 'c' and History "RCsc", upper index
			// 1 and lower index 3 give false, while after MarkFilter('C') History is "RsC" and the
			// result is true. A character without case maps to itself, so both indexes are equal
			// and the result is false.
			var upperIndex = History.LastIndexOf(upper);
			var lowerIndex = History.LastIndexOf(lower);
			if (upperIndex < 0 && lowerIndex < 0)
			{
				return false;
			}

			return upperIndex > lowerIndex;
		}

		public void MergeFrom(ExpandoObject item)
		{
			// Each key goes through the indexer, so known names update typed properties with
			// conversion and any other name lands in _Extra.
			foreach (var kv in item)
			{
				// Id and Model keys are skipped, so merging keeps this item's own Id.
				if (kv.Key == "Id" || kv.Key == "Model") continue;

				if (kv.Key == "History")
				{
					// History is appended rather than replaced, so marks from both items pile up;
					// a null value appends nothing, and repeated letters are still resolved by
					// CheckFilterPass through their last position.
					History = History + kv.Value?.ToString();
				}
				else if (kv.Value != null)
				{
					var str = kv.Value as string;
					// Non-string values are always copied, while strings are copied only when
					// non-empty and not "UNKNOWN" in any case, so placeholder text never
					// overwrites real data; null values are skipped.
					if (str == null || (!str.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(str)))
					{
						this[kv.Key] = kv.Value;
					}
				}
			}
		}

		public static MarketItemInfo From(object item)
		{
			// Reads every public readable non-indexed property of any object, so typed or
			// anonymous objects can become items; null values are skipped, leaving defaults such
			// as the fresh Id in place.
			var props = item.GetType().GetProperties();
			var info = new MarketItemInfo();
			foreach (var prop in props)
			{
				if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;

				var value = prop.GetValue(item);
				if (value == null) continue;

				try
				{
					info[prop.Name] = value;
				}
				catch (Exception ex)
				{
					// A failing property is logged and skipped so one bad value does not stop the
					// copy.
					SdLog.Err($"Failed to set property '{prop.Name}': {ex.Message}", ConsoleColor.Red);
				}
			}
			return info;
		}

		public static MarketItemInfo From(ExpandoObject item)
		{
			// Unlike MergeFrom, every key is copied, including Id, History and null values, with
			// no UNKNOWN or empty-string filtering.
			var info = new MarketItemInfo();
			foreach (var kv in item)
			{
				info[kv.Key] = kv.Value;
			}
			return info;
		}

		/// <summary>
		/// A new Guid per instance; Clone gives the copy another one and MergeFrom never overwrites
		/// it.
		/// </summary>
		public Guid Id { get; set; } = Guid.NewGuid();
		public bool IsTargetAmazon { get; set; }
		public string TargetASIN { get; set; } = string.Empty;
		public bool HasVariation { get; set; }
		public bool IsSimpleSet { get; set; }
		public bool IsCompositeSet { get; set; }
		public bool IsNotApplicable { get; set; } // 検品基準を満たしていない場合はtrue
		public string Url { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public bool IsNew { get; set; } = true; // 新品ならtrue、中古ならfalse
		public decimal Price { get; set; } = 0.0M;
		public string SelectedVariation { get; set; } = string.Empty; // 選択されたバリエーション
		public decimal ShippingFee { get; set; } = 0.0M; // 送料
		public decimal DiscountYen { get; set; } = 0.0M; // 値引き金額
		public bool HasStock { get; set; } = true; // 在庫状況
		public string HasStockReason { get; set; } = string.Empty; // 在庫なしの理由
		public string ImageUrl { get; set; } = string.Empty; // 商品画像URL
		public DateTimeOffset? RetreivedAt { get; set; } // 取得日時
		public Guid? TaskId { get; set; } = null; // 取得元のBing等のタスクID
		public bool IsComplete { get; set; } = true; // 複合品ではない場合true
		public string NotApplicableReason { get; set; } = string.Empty; // Notのばあの理由
		public decimal SimpleSetQuantity { get; set; } = decimal.One; // セット販売の数量
		public string Description { get; set; } = string.Empty; // 商品詳細
		/// <summary>
		/// Receives every key the indexer cannot match to a property; its values may be nested
		/// ExpandoObjects or lists, which FlattenExpando walks for printing.
		/// </summary>
		public ExpandoObject _Extra { get; set; }

		public string History { get; set; } = string.Empty; // [RSFLC]だと、リサーチ中から→ 出品物→ セット物→ 複合物→ 中古物→新品の順として表現する
		public string SiteName { get; set; } = string.Empty;
		public string Eval { get; set; } = string.Empty; // キャッシュによる判定
		public string PluginName { get; set; } = string.Empty;
		public string JsName { get; set; } = string.Empty;
		public string SearchKeyword { get; set; } = string.Empty;
		public string ProductName { get; set; } = string.Empty; // Ai元の商品名、Nameは検索に使う名前
		public string CompleteReason { get; set; } = string.Empty; // 完全な商品ではない場合の理由
		public string QuantityReason { get; set; } = string.Empty;// 財産物ではない場合の理由
		public string AiMatchingResult { get; set; } = string.Empty; // Aiのマッチング結果詳細
		public bool HasAmazonCart { get; set; }
		public bool IsAmazonCartGet { get; set; }
		public bool IsAmazonOffer { get; set; }
		public decimal AmazonOfferPrice { get; set; } = 0.0M;
		public string ASIN { get; set; } = string.Empty;
		public bool IsAmazonOfferConditionNew { get; set; }
		public string GoogleDisplayName { get; set; } = string.Empty;
		public string InnerText { get; set; } = string.Empty;

		/// <summary>
		/// Aiによるセリフ
		/// </summary>
		public string Serifu { get; set; } = string.Empty;


		/// <summary>
		/// Aiもなめらかシートによる刺激的な商品概要説明を書き出します。
		/// </summary>
		public string ToStringAll()
		{
			// Builds a report with one line per field; amounts use F0, so decimals show as whole
			// yen.
			var sb = new StringBuilder();

			sb.AppendLine($"【Id】 {Id}");
			sb.AppendLine($"【取得時刻】 {RetreivedAt}");
			sb.AppendLine($"【商品名】 {Name}");
			sb.AppendLine($"【URL】 {Url}");
			sb.AppendLine($"【状態】 {(IsNew ? "新品" : "中古")}");
			sb.AppendLine($"【価格】 {Price:F0}円");
			sb.AppendLine($"【送料】 {ShippingFee:F0}円");
			sb.AppendLine($"【値引き金額】{DiscountYen:F0}円");
			sb.AppendLine($"【在庫】{(HasStock ? "有" : "無")}");
			sb.AppendLine($"【画像URL】 {ImageUrl}");
			sb.AppendLine($"【除外適用】 {(IsNotApplicable ? "はい" : "いいえ")}");
			sb.AppendLine($"【除外理由】 {NotApplicableReason}");
			sb.AppendLine($"【単純セット販売】 {(IsSimpleSet ? "はい" : "いいえ")}");
			sb.AppendLine($"【複合セット販売】 {(IsCompositeSet ? "はい" : "いいえ")}");
			sb.AppendLine($"【完全揃い品】 {(IsComplete ? "はい" : "いいえ")}");
			sb.AppendLine($"【セット数量】 {SimpleSetQuantity}");
			sb.AppendLine($"【履歴】 {History}");
			sb.AppendLine($"【ECサイト名】 {SiteName}");
			sb.AppendLine($"【プラグイン名】 {PluginName}");
			sb.AppendLine($"【JS名】 {JsName}");
			sb.AppendLine($"【検索キーワード】 {SearchKeyword}");
			sb.AppendLine($"【キャッシュによる判断】 {Eval}");
			// The Amazon block appears only when Url contains lowercase "amazon"; string.Contains
			// is case-sensitive, so an uppercase host skips it.
			if (Url.Contains("amazon"))
			{
				sb.AppendLine($"【Amazon商品か】 はい");
				sb.AppendLine($"【ASIN】 {ASIN}");
				sb.AppendLine($"【Cartはあるか】 {(HasAmazonCart ? "はい" : "いいえ")}");
				sb.AppendLine($"【AmazonがCartを取得しているか】 {(IsAmazonCartGet ? "はい" : "いいえ")}");
				sb.AppendLine($"【Amazon他出品者はいるか】 {(IsAmazonOffer ? "はい" : "いいえ")}");
				if (IsAmazonOffer)
				{
					sb.AppendLine($"【Amazon他出品者コンディション】 {(IsAmazonOfferConditionNew ? "新品" : "中古（新品以外）")}");
					sb.AppendLine($"【Amazon他出品者可価格】{AmazonOfferPrice:F0}円");
				};
			}
			if (_Extra != null)
			{
				sb.AppendLine("【追加情報】");
				var dictFlat = new Dictionary<string, object?>();
				// Nested extras are flattened to dotted and indexed keys so each leaf prints on
				// its own line.
				FlattenExpando((IDictionary<string, object?>)_Extra, "", dictFlat);
				foreach (var kv in dictFlat)
				{
					// Empty strings and zero int, long or double values are left out; zero
					// decimals, false booleans and nulls still print, nulls as the word null.
					if (kv.Value is string && string.IsNullOrEmpty((string)kv.Value!)) continue;
					if (kv.Value is long && (long)kv.Value == 0) continue;
					if (kv.Value is double && (double)kv.Value == 0) continue;
					if (kv.Value is int && (int)kv.Value == 0) continue;
					sb.AppendLine($"  【{kv.Key}】 {kv.Value ?? "null"}");
				}
			}
			sb.AppendLine($"【商品詳細】 {CleanDescription(Description)}");

			return sb.ToString();
		}

		public string ToStringForAI()
		{
			// A shorter view than ToStringAll with only name, price, variation, extras and
			// description; here every flattened extra prints, including empty and zero ones.
			var sb = new StringBuilder();

			sb.AppendLine($"【商品名】 {Name}");
			sb.AppendLine($"【価格】 {Price:F0}円");
			sb.AppendLine($"【選択バリエーション】 {SelectedVariation}");
			if (_Extra != null)
			{
				sb.AppendLine("【追加情報】");
				var dictFlat = new Dictionary<string, object?>();
				FlattenExpando((IDictionary<string, object?>)_Extra, "", dictFlat);
				foreach (var kv in dictFlat)
				{
					sb.AppendLine($"  【{kv.Key}】 {kv.Value ?? "null"}");
				}
			}
			sb.AppendLine($"【商品詳細】 {CleanDescription(Description)}");

			return sb.ToString();
		}


		/// <summary>
		/// 不要なスペースと、数値だけの行を削除する。
		/// </summary>
		public string CleanDescription(string rawDescription)
		{
			// Null and empty input both give an empty string.
			if (string.IsNullOrEmpty(rawDescription))
			{
				return string.Empty;
			}

			// Trimming also removes the carriage return left when CRLF text is split on newline.
			// Lines made only of digits with an optional decimal part are dropped: lines "  Red ",
			// "", " 1200", "12.5" and "Size 3" reduce to "Red" and "Size 3", while "-3" or "1,200"
			// stay.
			var lines = rawDescription.Split('\n')
				.Select(line => line.Trim())
				.Where(line => !string.IsNullOrWhiteSpace(line) && !Regex.IsMatch(line, @"^\d+(\.\d+)?$"));

			return string.Join("\n", lines);
		}

		/// <summary>
		/// ExpanDo内のクラスもフラット化する。伝染的にクラスもフラット化する。
		/// 結果はdictionaryで、キーはクラスまで含めて、"AAA.等meta.publisher"など。
		/// </summary>
		private static void FlattenExpando(IDictionary<string, object?> dic, string prefix, Dictionary<string, object?> result)
		{
			// Recursively writes leaves into result, joining names with dots and list positions
			// with [n]: {meta:{publisher:"X"}, tags:["a","b"]} yields meta.publisher, tags[0] and
			// tags[1]. A list inside a list is stored whole, and a sequence that is not
			// IEnumerable<object>, such as an int array, is stored as one value.
			foreach (var kv in dic)
			{
				string key = string.IsNullOrEmpty(prefix) ? kv.Key : prefix + "." + kv.Key;
				if (kv.Value is ExpandoObject child)
				{
					FlattenExpando(child, key, result);
				}
				else if (kv.Value is IEnumerable<object?> enumerable && !(kv.Value is string))
				{
					int idx = 0;
					foreach (var item in enumerable)
					{
						if (item is ExpandoObject childItem)
						{
							FlattenExpando(childItem, $"{key}[{idx}]", result);
						}
						else
						{
							result[$"{key}[{idx}]"] = item;
						}
						idx++;
					}
				}
				else
				{
					result[key] = kv.Value;
				}
			}
		}

		// 商品比較
		public static bool operator ==(MarketItemInfo left, MarketItemInfo right)
		{
			// Two nulls are equal and one null is unequal without running the comparison;
			// otherwise Equals decides, which may append marks to left's History.
			if (ReferenceEquals(left, null) && ReferenceEquals(right, null))
			{
				return true;
			}

			if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
			{
				return false;
			}

			return left.Equals(right);
		}

		public static bool operator !=(MarketItemInfo left, MarketItemInfo right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Null and non-item objects are unequal; items are compared by running the DSL with this
		/// as the left side, so this item's History may change.
		/// </summary>
		public override bool Equals(object obj)
		{
			var right = obj as MarketItemInfo;
			if (right is null)
			{
				return false;
			}

			return Compare(this, right);
		}

		/// <summary>
		/// Deep-copies through a Newtonsoft JSON round trip, then gives the copy a new Id so it
		/// counts as a distinct item.
		/// </summary>
		public MarketItemInfo Clone()
		{
			// DeserializeObjectの戻り値がMarketItemInfoであることを保証するためにキャストまたはnull合体演算子を使用
			var cloned = JsonConvert.DeserializeObject<MarketItemInfo>(JsonConvert.SerializeObject(this)) as MarketItemInfo;
			if (cloned == null)
			{
				throw new InvalidOperationException("Failed to clone MarketItemInfo.");
			}

			cloned.Id = Guid.NewGuid();

			// _Extra gets its own round trip as ExpandoObject, so the clone owns a separate bag
			// whose nested objects come back as ExpandoObjects and whose numbers come back as long
			// or double.
			if (_Extra != null)
			{
				cloned._Extra = JsonConvert.DeserializeObject<ExpandoObject>(JsonConvert.SerializeObject(_Extra));
			}

			return cloned;
		}


		/// <summary>
		/// Scans only top-level _Extra entries; nested objects and non-string values are ignored,
		/// and a missing bag gives an empty list.
		/// </summary>
		public List<KeyValuePair<string, string>> FilterExtraString(Func<string, bool> filter)
		{
			var filteredList = new List<KeyValuePair<string, string>>();
			if (_Extra == null)
			{
				return filteredList;
			}

			foreach (var kv in _Extra)
			{
				if (kv.Value is string str && filter(str))
				{
					filteredList.Add(new KeyValuePair<string, string>(kv.Key, str));
				}
			}

			return filteredList;
		}

		/// <summary>
		/// Checks public string properties by reflection; an empty fields list means all of them,
		/// names must match exactly including case, and null values never reach the filter.
		/// </summary>
		public List<KeyValuePair<string, string>> FilterPropString(Func<string, bool> filter, params string[] fields)
		{
			var matchedList = new List<KeyValuePair<string, string>>();

			foreach (var prop in this.GetType().GetProperties())
			{
				if (prop.PropertyType != typeof(string)) continue;
				if (fields.Length > 0 && !fields.Contains(prop.Name)) continue;

				var value = prop.GetValue(this) as string;
				if (value != null && filter(value))
				{
					matchedList.Add(new KeyValuePair<string, string>(prop.Name, value));
				}
			}

			return matchedList;
		}

		/// <summary>
		/// Returns one pair per regex match, so a property with three matches appears three times.
		/// </summary>
		public List<KeyValuePair<string, string>> FindPropString(Regex regex, params string[] fields)
		{
			var matchedList = new List<KeyValuePair<string, string>>();

			foreach (var prop in this.GetType().GetProperties())
			{
				if (prop.PropertyType != typeof(string)) continue;
				if (fields.Length > 0 && !fields.Contains(prop.Name)) continue;

				var value = prop.GetValue(this) as string;
				if (value != null)
				{
					foreach (Match match in regex.Matches(value))
					{
						var matchedValue = match.Value;
						matchedList.Add(new KeyValuePair<string, string>(prop.Name, matchedValue));
					}
				}
			}

			return matchedList;
		}

		/// <summary>
		/// Parsing ignores case and any exception counts as failure, letting the indexer setter
		/// fall through to its error path.
		/// </summary>
		private static bool _TryParseEnum(Type type, string value, out object? result)
		{
			try { result = Enum.Parse(type, value, true); return true; }
			catch { result = null; return false; }
		}

		/// <summary>
		/// Lookup compares lowercased property names, so "asin" reads ASIN; only names without a
		/// property fall through to _Extra.
		/// </summary>
		public object? this[string key]
		{
			get
			{
				var type = this.GetType();
				var propInfo = type.GetProperties().FirstOrDefault(p => p.Name.ToLower() == key.ToLower());
				if (propInfo != null)
				{
					return propInfo.GetValue(this);
				}
				else
				{
					// Reading an unknown key on an item with no extras creates the empty bag as a
					// side effect and returns null.
					if (_Extra == null)
					{
						_Extra = new ExpandoObject();
						return null;
					}

					var dict = _Extra as System.Collections.Generic.IDictionary<string, object?>;
					if (dict == null) return null;

					// Extras are copied into a case-insensitive dictionary on each read, so "jan"
					// finds a stored "JAN"; each lookup pays for this copy.
					var cidict = new System.Collections.Generic.Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
					foreach (var kv in dict)
					{
						cidict[kv.Key] = kv.Value;
					}

					if (cidict.TryGetValue(key, out var value))
					{
						return value;
					}
					else
					{
						return null;
					}
				}
			}
			set
			{
				var type = this.GetType();
				var propInfo = type.GetProperties().FirstOrDefault(p => p.Name.ToLower() == key.ToLower());

				if (propInfo != null)
				{
					var propType = Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType; // Guid? などは中の型に変換する
					// Conversion tries, in order, null, direct assignment, and then parsing the
					// value's ToString text for each supported target type.
					try
					{
						// StringのObject Valueを、プロパティの型に直接変換する。
						object? convertedValue = null;

						// nullチェック
						if (value == null || value == DBNull.Value)
						{
							convertedValue = null;
						}
						// 変換不要検知
						else if (propType.IsAssignableFrom(value.GetType()))
						{
							convertedValue = value;
						}
						else
						{
							// 型変換判定処理
							var strValue = value.ToString();

							// decimal.TryParse uses the current culture and allows group
							// separators, so "1,980" gives 1980 where commas group digits; a long
							// 1980 from JSON also goes through its text because long is not
							// assignable to decimal.
							if (propType == typeof(decimal) && decimal.TryParse(strValue, out var d))
							{
								convertedValue = d;
							}
							else if (propType == typeof(int) && int.TryParse(strValue, out var i))
							{
								convertedValue = i;
							}
							else if (propType == typeof(Guid) && Guid.TryParse(strValue, out var g))
							{
								convertedValue = g;
							}
							else if (propType == typeof(DateTime) && DateTime.TryParse(strValue, out var dt))
							{
								convertedValue = dt;
							}
							else if (propType == typeof(DateTimeOffset) && value is DateTime dtv)
							{
								// A DateTime value is wrapped directly instead of going through
								// text, so its offset follows the DateTime's Kind.
								convertedValue = new DateTimeOffset(dtv);
							}
							else if (propType == typeof(DateTimeOffset) && DateTimeOffset.TryParse(strValue, out var dto))
							{
								convertedValue = dto;
							}
							else if (propType == typeof(bool) && bool.TryParse(strValue, out var b))
							{
								convertedValue = b;
							}
							else if (propType.IsEnum && _TryParseEnum(propType, strValue, out var enumVal))
							{
								convertedValue = enumVal;
							}
							else if (propType == typeof(string))
							{
								// Reached only for string properties: any other value becomes its
								// ToString, so a long 42 becomes "42".
								convertedValue = strValue;
							}
							else
							{
								// A failed parse, such as "abc" for Price, lands here; the catch
								// below logs it and leaves the property unchanged.
								throw new InvalidCastException($"Cannot convert '{value}' to type '{propType.Name}'");
							}
						}
						propInfo.SetValue(this, convertedValue);
					}
					catch (Exception ex)
					{
						SdLog.Err($"[MarketItemInfo] Property '{key}' conversion failed: {ex.Message}", ConsoleColor.Red);
					}
				}
				else
				{
					// 型指定のプロパティが存在しない場合はメタデータフィールドを使用する
					if (_Extra == null) _Extra = new ExpandoObject();                    // null参照対策
					((System.Collections.Generic.IDictionary<string, object?>)_Extra)[key] = value;
				}
			}
		}

		// Equals は比較 DSL で決まるので、等しいとみなす商品どうしが必ず同じ値になるよう一定にする
		public override int GetHashCode() => 0;

		/// <summary>
		/// Removes every mark for this letter in both cases, then appends code exactly as passed,
		/// so the letter appears once and last: History "RcE" with MarkFilter('C') becomes "REC".
		/// </summary>
		public void MarkFilter(char code)
		{
			var upper = char.ToUpperInvariant(code);
			var lower = char.ToLowerInvariant(code);
			var escaped = "[" + Regex.Escape(upper.ToString()) + Regex.Escape(lower.ToString()) + "]";
			// 古いマークを除去
			History = Regex.Replace(History, escaped, "");
			// 新しいマークを末尾に追加
			History = History + code;
		}

		#region ASTによる比較

		/// <summary>
		/// Shared by every instance, so replacing it changes all later comparisons.
		/// </summary>
		static SyntaxTree? _SyntaxTree = null;

		/// <summary>
		/// 比較コードを設定する。これを設定しないと比較処理は使えない。
		/// </summary>
		public static void SetComparerDsl(string code)
		{
			// ParseText records syntax errors in the tree instead of throwing, so bad text is only
			// noticed when Compare walks it.
			_SyntaxTree = CSharpSyntaxTree.ParseText(code);
		}

		/// <summary>
		/// Set by Compare for one walk and read by the __TEST_FUNC_ methods; as instance fields
		/// they are shared by any nested or concurrent Compare on the same item.
		/// </summary>
		private MarketItemInfo? _Left;
		private MarketItemInfo? _Right;

		public bool Compare(MarketItemInfo? left, MarketItemInfo? right)
		{
			if (_SyntaxTree == null)
			{
				SdLog.Err("Syntax tree is not initialized. Please call ItemComparer.Set(code) first.", ConsoleColor.Red);
				return false;
			}

			_Left = left;
			_Right = right;

			// Clearing drops values left by earlier walks, such as results of expression
			// statements that nothing popped.
			_Content.Clear();
			var root = _SyntaxTree.GetRoot();
			try
			{
				// A return in the DSL unwinds the recursion by throwing ReturnSignal, so finishing
				// normally means no return ran.
				_Traverse(root);
			}
			catch (ReturnSignal ret)
			{
				Console.WriteLine($"Return value: {ret.Value}");
				// Only a return value whose value member is a bool counts: "return IDCODE();" and
				// "return true;" give that bool, while returning an identifier yields a name
				// string and thus false.
				return (((dynamic?)ret.Value)?.value as bool?).GetValueOrDefault();
			}
			catch (Exception ex)
			{
				// Missing functions, empty-stack pops and exceptions from invoked methods all end
				// here as false.
				Console.WriteLine("Error: " + ex.Message);
				return false;
			}

			return false;
		}

		#region 実際の比較内容

		// 特定の条件内では商品は同一性を満たすものとする。
		[FilterCode('C')]
		private bool __TEST_FUNC_IDCODE()
		{
			if (_Left == null || _Right == null)
			{
				return false;
			}

			var method = MethodBase.GetCurrentMethod();
			var attr = method?.GetCustomAttribute<FilterCodeAttribute>();

			// true でマークするか lowercase で上書きするか
			void __Mark(bool result)
			{
				if (attr != null)
				{
					// A pass keeps the attribute's letter, a failure lowercases it, and the mark
					// goes on the left item only.
					var c = result ? attr.Code : char.ToLower(attr.Code);
					_Left!.MarkFilter(c);
				}
			}

			// The three keys are tried in order and the first match wins, each needing both sides
			// present; "Asin" resolves to the ASIN property through the indexer, while Jan and
			// Isbn10 come from _Extra.
			if (!string.IsNullOrEmpty(_Left["Asin"]?.ToString()) && !string.IsNullOrEmpty(_Right["Asin"]?.ToString()))
			{
				if (string.Equals(_Left["Asin"].ToString(), _Right["Asin"].ToString(), StringComparison.OrdinalIgnoreCase))
				{
					__Mark(true);
					return true;
				}
			}
			if (!string.IsNullOrEmpty(_Left["Jan"] as string) && !string.IsNullOrEmpty(_Right["Jan"] as string))
			{
				// Jan holds comma-separated codes and any shared trimmed code matches, so "111,
				// 222" and "222" match; only string Jan values count.
				if ((_Left["Jan"] as string)!.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Any(r => (_Right["Jan"] as string)!.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Any(rr => rr == r)))
				{
					__Mark(true);
					return true;
				}
			}
			if (_Left["Isbn10"] != null && _Right["Isbn10"] != null)
			{
				if (String.Equals(_Left["Isbn10"].ToString(), _Right["Isbn10"].ToString(), StringComparison.OrdinalIgnoreCase))
				{
					__Mark(true);
					return true;
				}
			}

			// Reaching here records a lowercase mark, which CheckFilterPass reads as not passed.
			__Mark(false);
			return false;
		}

		// AIを使う基本プラグインは比較しない。
		[FilterCode('A')]
		private bool __TEST_FUNC_AI_BASIC()
		{
			// Always reports no match and writes no mark.
			return false;
		}

		// AIを使う事ができるか？
		[FilterCode('E')]
		private bool __TEST_FUNC_AI_EXTEND()
		{
			if (_Left == null || _Right == null)
			{
				return false;
			}

			var method = MethodBase.GetCurrentMethod();
			var attr = method?.GetCustomAttribute<FilterCodeAttribute>();

			// result に基づいて、大文字ならtrue、小文字ならfalseマークを付与
			void __Mark(bool result)
			{
				if (attr != null)
				{
					var c = result ? attr.Code : char.ToLower(attr.Code);
					_Left!.MarkFilter(c);
				}
			}

			// Marks the attribute letter and reports a match whenever both items are present.
			var ret = true;
			__Mark(ret);
			return true;
		}


		/// <summary>
		/// Reached only through the PRINT case in _InvokeFunction, which passes the first
		/// argument's value.
		/// </summary>
		private void __TEST_FUNC_PRINT(string str)
		{
			SdLog.Debug("Print: " + str);
		}

		#endregion

		#region ユーティリティ関数

		/// <summary>
		/// Carries a DSL return value up through the recursive walk to the catch in Compare.
		/// </summary>
		private class ReturnSignal : Exception
		{
			public object? Value { get; }

			public ReturnSignal(object? value)
			{
				Value = value;
			}
		}


		#endregion

		/// <summary>
		/// Evaluation stack for the walk: expression nodes push one anonymous object with type and
		/// value members, and their parent pops it.
		/// </summary>
		private Stack<object?> _Content = new Stack<object?>();

		/// <summary>
		/// Identifiers are not looked up; they stand for their own name, which invocations use as
		/// the function name.
		/// </summary>
		object? ResolveVariable(string name) => new { type = "Variable", value = name };

		private void _Traverse(SyntaxNode node)
		{
			// Statements run in source order; top-level statements arrive as GlobalStatementSyntax
			// under the compilation unit.
			switch (node)
			{
				case CompilationUnitSyntax compUnit:
					foreach (var member in compUnit.Members)
					{
						_Traverse(member);
					}
					break;

				case GlobalStatementSyntax globalStatement:
					_Traverse(globalStatement.Statement);
					break;

				case IfStatementSyntax ifStatement:
					_Traverse(ifStatement.Condition);
					dynamic? conditionResult = _Content.Pop();

					// Only a result typed Boolean, which only function calls produce, takes the
					// then branch, so if (true) runs the else branch because a literal is typed
					// Literal.
					if ((conditionResult?.type == "Boolean") && conditionResult?.value == true)
					{
						_Traverse(ifStatement.Statement);
					}
					else if (ifStatement.Else != null)
					{
						_Traverse(ifStatement.Else);
					}
					break;

				case ElseClauseSyntax elseClause:
					_Traverse(elseClause.Statement);
					break;

				case InvocationExpressionSyntax invoc:
					_Traverse(invoc.Expression);
					var funcNameValue = _Content.Pop();
					_Traverse(invoc.ArgumentList);
					var argsValue = _Content.Pop();
					// A call returning null, such as PRINT, pushes nothing, so using it as a
					// condition or return value pops an empty or unrelated entry.
					var resultValue = _InvokeFunction(funcNameValue!, argsValue);
					if (resultValue != null)
					{
						_Content.Push(resultValue);
					}
					break;

				case ArgumentListSyntax argsList:
					var args = new List<object?>();
					foreach (var arg in argsList.Arguments)
					{
						_Traverse(arg);
						var value = _Content.Pop();
						args.Add(value);
					}
					// Arguments are gathered into one entry so the invocation pops exactly one
					// value for them after the name.
					_Content.Push(new { type = "Arguments", value = args });
					break;

				case ArgumentSyntax argSyntax:
					_Traverse(argSyntax.Expression);
					break;

				case IdentifierNameSyntax nameSyntax:
					_Content.Push(ResolveVariable(nameSyntax.Identifier.Text));
					break;

				case LiteralExpressionSyntax literalSyntax:
					_Content.Push(new { type = "Literal", value = literalSyntax.Token.Value });
					break;

				case BlockSyntax block:
					foreach (var stmt in block.Statements)
					{
						_Traverse(stmt);
					}
					break;

				case ReturnStatementSyntax ret:
					if (ret.Expression is not null)
					{
						_Traverse(ret.Expression);
					}
					else
					{
						_Content.Push(new { type = "Boolean", value = false });
					}
					// A bare return counts as false.
					var returnValue = _Content.Pop();

					// returnしたオブジェクトを返す。
					throw new ReturnSignal(returnValue);

				case ExpressionStatementSyntax exprStatement:
					_Traverse(exprStatement.Expression);
					break;

				// Any other node, such as !IDCODE() or a && b, pushes nothing, so a parent that
				// pops afterwards fails or reads a stale value.
				default:
					SdLog.Warn($"⚠️ Unhandled node: {node.Kind()}");
					break;
			}
		}

		public object? _InvokeFunction(dynamic function, dynamic args)
		{
			// The DSL name IDCODE maps to __TEST_FUNC_IDCODE; PRINT is handled inline because it
			// takes an argument and returns nothing.
			var realFuncName = "__TEST_FUNC_" + function.value;
			if (realFuncName == "__TEST_FUNC_PRINT")
			{
				var printArgs = args.value as List<object?>;
				if (printArgs != null)
				{
					__TEST_FUNC_PRINT(((dynamic?)printArgs[0])?.value);
				}
				return null;
			}

			var methodInfo = this.GetType().GetMethod(realFuncName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (methodInfo == null)
			{
				throw new Exception(string.Format("Method '{0}' not found.", realFuncName));
			}

			// The argument list is a List, so the cast to object[] gives null and the method runs
			// without arguments, meaning only parameterless methods can be called; the result is
			// wrapped as Boolean for if and return.
			return new { type = "Boolean", value = methodInfo!.Invoke(this, args.value as object[]) };
		}

		#endregion
	}
}
