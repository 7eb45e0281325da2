/*
 * Builds the area-level PQE report from a numerator-count file and a fixed-width population file,
 * then reshapes the resulting CSV. ReadAreaInputFile loads per-county numerators and maps each
 * county to its state and, when requested, its M1/M2/M3 metro areas. ReadPopFileData then sums
 * population for those counties by county, age and sex category. GetAreaReportOutput fills
 * observed counts and modelled probabilities per record, calibrates them and sums them into
 * strata, and GetStratifiedAreaReport derives observed, risk-adjusted and smoothed rates with
 * confidence limits plus a total row. The record dictionaries are shared and changed in place, so
 * the calls must run in that order; progress runs 0–20, 20–60, 60–85 and from 85 up across them.
 */
using CsvHelper;
using Newtonsoft.Json;
using MelleRa.Helpers.Report.Services;
using MelleRa.RACalculation;
using System.Data;
using System.Reflection;

namespace MelleRa.Helpers.Report
{
	internal class ReportHelper
	{
		/// <summary>
		/// Writes each county key, one per line, to PQE_County.qualanix under the given folder;
		/// with no counties the file is neither created nor overwritten.
		/// </summary>
		internal static void CreateReportCountyList(string reportOutputFileLocation, Dictionary<string, Dictionary<string, string>> countyRecords)
		{
			var outFile = Path.Combine(reportOutputFileLocation, "PQE_County.qualanix");
			if (countyRecords.Count > 0)
			{
				using StreamWriter writer = new(outFile);
				foreach (var county in countyRecords.Keys)
				{
					writer.WriteLine(county);
				}
			}			
		}

		#region PQE Report generation
		/// <summary>
		/// For each popfile record (key "county,POPCAT,SEXCAT") and indicator, fills TA
		/// (numerator), PA (denominator) and, when calculateAreaReport is set, EHATA (modelled
		/// probability). It then rescales EHATA, turns it into an expected count and a variance
		/// term PHATA, and sums all columns into the strata chosen by stratList. popfileRecords is
		/// changed in place. Every county in it must appear in the POVCAT codes, areaRecords and
		/// countyRecords, or a lookup throws.
		/// </summary>
		internal static (Dictionary<string, Dictionary<string, double?>>, string) GetAreaReportOutput(Operators operators, string stratList, List<string> indicators,
		  Dictionary<string, Dictionary<string, double>> numeratorCount, Dictionary<string, Dictionary<string, double?>> popfileRecords,
		  Dictionary<string, Dictionary<string, double?>> totalRow, Dictionary<string, string> areaRecords, Dictionary<string, Dictionary<string, string>> countyRecords,
		  IProgress<double> progress, bool calculateAreaReport = false)
		{
			Dictionary<string, Dictionary<string, double?>> stratifiedData = [];
			// Each list holds the POPCAT codes in which an indicator's population counts: PQ01
			// uses POPCAT01, PQ02 uses POPCAT02, and so on. Records in other age categories get
			// null TA and PA and drop out of the sums.
			var POPCAT01 = "2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18".Split(',');
			var POPCAT02 = "9,10,11,12,13,14,15,16,17,18".Split(',');
			var POPCAT03 = "1,2,3,4,5,6,7,8,9,10,11,12,13".Split(',');
			var POPCAT04 = "2,3,4,5,6,7,8".Split(',');
			var POPCAT05 = "5,6,7,8,9,10,11,12,13,14,15,16,17,18".Split(',');
			// This value is matched below by substring search, so a record counts as in a listed
			// state when its state value occurs anywhere in this control string.
			var stateWithVisitlink = operators.GetControlVar("StatesWithVisitlink");
			// These are substring tests on the comma list; "MAREA" does not occur inside "M1AREA",
			// so the plain and numbered metro levels are told apart.
			bool stratifyMarea = stratList.IndexOf("MAREA") != -1,
			  stratifyM1Area = stratList.IndexOf("M1AREA") != -1,
			  stratifyM2Area = stratList.IndexOf("M2AREA") != -1,
			  stratifyM3Area = stratList.IndexOf("M3AREA") != -1,
			  stratifyByPopcat = stratList.IndexOf("POPCAT") != -1,
			  stratifyBySexcat = stratList.IndexOf("SEXCAT") != -1;
			var covariantes = ReadCovariatsData(indicators, operators);
			var povCatData = ReadPOVCATData();
			var counter = 0;
			// Counts record–indicator pairs, which is the unit the first loop's progress counter
			// steps by.
			var totalrecords = popfileRecords.Keys.Count * indicators.Count;
			var calibrationOE = operators.GetControlVar("Calibration_OE") == "1";
			// Used only without Calibration_OE. Per indicator it keeps the running totals of
			// observed numerators and of expected counts (EHATA × PA), and their ratio later
			// rescales every EHATA.
			Dictionary<string, Dictionary<string, double?>> NumEHatRecords = [];
			if (!calibrationOE)
			{
				foreach (var indicator in indicators)
				{
					NumEHatRecords.Add(indicator, new()
					{
						{ "Numerator", 0 },
            			{ "EHAT", 0 }
					});
				}
			}
			string? key = null;
			foreach (var key1 in popfileRecords.Keys)
			{

				var keyIndices = key1.Split(',');
				var fipsCode = keyIndices[0];
				var popCat = keyIndices[1];
				var sexCat = keyIndices[2];
				var povCat = povCatData[fipsCode];
				// PQ05 takes its counts only from counties in these states; the other indicators
				// pass true and use every county.
				var isStateWithVisitLink = stateWithVisitlink.IndexOf(areaRecords[fipsCode]) > -1;

				foreach (var indicator in indicators)
				{
					switch (indicator)
					{
						case "PQ01":
							CalculateAreaObservedReport(numeratorCount, popfileRecords, POPCAT01, popCat, indicator, key1, true);
							if (calculateAreaReport)
								CalculateAreaRAReport(operators, popfileRecords, covariantes, povCat, popCat, sexCat, indicator, key1, true);
							break;
						case "PQ02":
							CalculateAreaObservedReport(numeratorCount, popfileRecords, POPCAT02, popCat, indicator, key1, true);
							if (calculateAreaReport)
								CalculateAreaRAReport(operators, popfileRecords, covariantes, povCat, popCat, sexCat, indicator, key1, true);
							break;
						case "PQ03":
							CalculateAreaObservedReport(numeratorCount, popfileRecords, POPCAT03, popCat, indicator, key1, true);
							if (calculateAreaReport)
								CalculateAreaRAReport(operators, popfileRecords, covariantes, povCat, popCat, sexCat, indicator, key1, true);
							break;
						case "PQ04":
							CalculateAreaObservedReport(numeratorCount, popfileRecords, POPCAT04, popCat, indicator, key1, true);
							if (calculateAreaReport)
								CalculateAreaRAReport(operators, popfileRecords, covariantes, povCat, popCat, sexCat, indicator, key1, true);
							break;
						case "PQ05":
							CalculateAreaObservedReport(numeratorCount, popfileRecords, POPCAT05, popCat, indicator, key1, isStateWithVisitLink);
							if (calculateAreaReport)
								CalculateAreaRAReport(operators, popfileRecords, covariantes, povCat, popCat, sexCat, indicator, key1, isStateWithVisitLink);
							break;
					}

					// This runs after the switch, so TA is already set. EHATA is read with a
					// default because it is absent when calculateAreaReport is false, which adds 0
					// to the EHAT sum.
					if (!calibrationOE)
					{
						var sum = NumEHatRecords[indicator];

						sum["Numerator"] = sum["Numerator"] + popfileRecords[key1]["TA" + indicator].GetValueOrDefault();
						sum["EHAT"] = sum["EHAT"] + (popfileRecords[key1].GetValueOrDefault("EHATA" + indicator).GetValueOrDefault() * popfileRecords[key1]["PA" + indicator].GetValueOrDefault());
					}
					counter++;
					// Progress maps into 60–85 with integer division: at 500 of 2000 pairs,
					// 500*25/2000 = 6, so 66 is reported.
					if (counter % 1000 == 0 || counter == totalrecords)
					{
						double temp_value1 = Math.Ceiling((double)(totalrecords == 0 ? 60 : 60 + (counter * 25 / totalrecords)));
						progress.Report(temp_value1);
					}
				}
			}

			// These are per-indicator calibration factors, used instead of the numerator/expected
			// ratio when Calibration_OE is "1"; the SES set is taken only when USE_SES is exactly
			// "1".
			Dictionary<string, double> AVERNUM = operators.GetControlVar("USE_SES") == "1" ? RADictionary.ARRYAOE_SES : RADictionary.ARRYAOE;
			counter = 0;
			foreach (var key1 in popfileRecords.Keys)
			{
				var keyIndices = key1.Split(',');
				var fipsCode = keyIndices[0];
				var popCat = keyIndices[1];
				var sexCat = keyIndices[2];
				var povCat = povCatData[fipsCode];
				foreach (var indicator in indicators)
				{
					var PHATCat = "PHATA" + indicator;
					var EHATCat = "EHATA" + indicator;
					var PCat = "PA" + indicator;
					// PHATA is added as null for every indicator, so all records share the same
					// column set, which the stratum sums rely on.
					if (!popfileRecords[key1].ContainsKey(PHATCat))
						popfileRecords[key1].Add(PHATCat, null);

					if (popfileRecords[key1].ContainsKey(EHATCat) && popfileRecords[key1][EHATCat] != null)
					{
						// Calibrates the probability. Without Calibration_OE it is multiplied by
						// total observed over total expected, so 120 observed against 100 expected
						// turns 0.05 into 0.06; otherwise it is multiplied by the indicator's
						// AVERNUM factor.
						popfileRecords[key1][EHATCat] = !calibrationOE ? popfileRecords[key1][EHATCat] * (NumEHatRecords[indicator]["Numerator"] / NumEHatRecords[indicator]["EHAT"]) : popfileRecords[key1][EHATCat] * AVERNUM[indicator];

						// Caps the probability at 0.99 before it becomes a variance term.
						if (popfileRecords[key1][EHATCat] > 0.99)
							popfileRecords[key1][EHATCat] = 0.99;

						// From here EHATA holds an expected count and PHATA the binomial variance
						// sum. With probability 0.06 and PA 1000, PHATA = 0.06 × 0.94 × 1000 =
						// 56.4 and EHATA = 60. Records whose PA is null get 0 for both.
						var EHatValue = popfileRecords[key1][EHATCat];
						var PHatCatValue = EHatValue * (1 - EHatValue);

						popfileRecords[key1][PHATCat] = PHatCatValue * popfileRecords[key1][PCat].GetValueOrDefault();
						popfileRecords[key1][EHATCat] = EHatValue * popfileRecords[key1][PCat].GetValueOrDefault();
					}
				}

				// Builds the stratum key in the fixed order MAREA, POPCAT, SEXCAT, M1AREA, M2AREA,
				// M3AREA, with each part followed by a comma, e.g. "01001,2," for MAREA and
				// SEXCAT. A metro level missing from the county's record is left out.
				key = (stratifyMarea ? fipsCode + "," : string.Empty) +
					 (stratifyByPopcat ? popCat + "," : string.Empty) +
					 (stratifyBySexcat ? sexCat + "," : string.Empty) +
					 ((stratifyM1Area && countyRecords[fipsCode].ContainsKey("M1AREA")) ? countyRecords[fipsCode]["M1AREA"] + "," : string.Empty) +
					 ((stratifyM2Area && countyRecords[fipsCode].ContainsKey("M2AREA")) ? countyRecords[fipsCode]["M2AREA"] + "," : string.Empty) +
					 ((stratifyM3Area && countyRecords[fipsCode].ContainsKey("M3AREA")) ? countyRecords[fipsCode]["M3AREA"] + "," : string.Empty);

				if (string.IsNullOrEmpty(key))
				{
					key = "NotStratified";
				}
				// A new stratum copies the column names of the first record that reaches it, all
				// set to null, so columns that never get a value stay null rather than 0.
				if (!stratifiedData.ContainsKey(key))
				{
					stratifiedData.Add(key, []);
					foreach (var col in popfileRecords[key1].Keys)
						stratifiedData[key].Add(col, null);
				}

				foreach (var col in popfileRecords[key1].Keys)
				{
					// Null values are skipped, so a stratum column becomes 0 only once some record
					// has a value; TA and PA nulled for out-of-range age categories therefore add
					// nothing.
					if (popfileRecords[key1][col] != null)
					{
						if (stratifiedData[key][col] == null)
						{
							stratifiedData[key][col] = 0;
						}
						if (double.TryParse(popfileRecords[key1][col].ToString(), out var result))
							stratifiedData[key][col] = stratifiedData[key][col] + result;
					}
				}

				counter++;
				// The second pass reports progress from 85 upward, with the same integer division.
				if (counter % 1000 == 0 || counter == totalrecords)
				{
					double temp_value1 = Math.Ceiling((double)(totalrecords == 0 ? 85 : 85 + (counter * 14 / totalrecords)));
					progress.Report(temp_value1);
				}
			}

			return GetStratifiedAreaReport(operators, stratList, indicators, stratifiedData, totalRow, calculateAreaReport);
		}

		/// <summary>
		/// Computes observed and, if requested, risk-adjusted rates for every stratum and, when any
		/// stratifier is chosen, a total row. It returns the strata together with key2, the
		/// comma-terminated list of stratifier names in the same order as the stratum keys, e.g.
		/// "MAREA,SEXCAT,".
		/// </summary>
		private static (Dictionary<string, Dictionary<string, double?>>, string) GetStratifiedAreaReport(Operators operators, string stratList, List<string> indicators, Dictionary<string, Dictionary<string, double?>> stratifiedData, Dictionary<string, Dictionary<string, double?>> totalRow, bool calculateAreaReport = false)
		{
			bool stratifyMarea = stratList.IndexOf("MAREA") != -1,
			  stratifyByPopcat = stratList.IndexOf("POPCAT") != -1,
			  stratifyBySexcat = stratList.IndexOf("SEXCAT") != -1,
			  stratifyM1Area = stratList.IndexOf("M1AREA") != -1,
			  stratifyM2Area = stratList.IndexOf("M2AREA") != -1,
			  stratifyM3Area = stratList.IndexOf("M3AREA") != -1;
			var key2 = (stratifyMarea ? "MAREA," : string.Empty) +
				 (stratifyByPopcat ? "POPCAT," : string.Empty) +
				 (stratifyBySexcat ? "SEXCAT," : string.Empty) +
				 (stratifyM1Area ? "M1AREA," : string.Empty) +
				 (stratifyM2Area ? "M2AREA," : string.Empty) +
				 (stratifyM3Area ? "M3AREA," : string.Empty);

			var stratified = stratifyMarea || stratifyByPopcat || stratifyBySexcat || stratifyM1Area || stratifyM2Area || stratifyM3Area;
			var totalRowKey = "";
			if (stratified)
			{
				// The total row key is "Total" plus one comma per stratList entry, e.g. "Total,,"
				// for "MAREA,SEXCAT"; Add throws if totalRow already holds that key.
				totalRowKey = "Total" + new string(',', stratList.Split(',').Length);
				totalRow.Add(totalRowKey, []);
			}
			// Here any USE_SES other than "0" selects the SES reference rates (ARRAYA3) and
			// variance terms (ARRAYA2).
			Dictionary<string, double> ARRAYA3 = operators.GetControlVar("USE_SES") == "0" ? RADictionary.ARRYA3 : RADictionary.ARRYA3_SES;
			Dictionary<string, double> ARRAYA2 = operators.GetControlVar("USE_SES") == "0" ? RADictionary.ARRYA2 : RADictionary.ARRYA2_SES;
			// This reduces to true exactly when POPCAT or SEXCAT is stratified. MAREA alone gives
			// false, MAREA with SEXCAT gives true, and no stratifier gives false.
			var suppressRAData = (!(stratifyMarea || stratifyM1Area || stratifyM2Area || stratifyM3Area) || stratifyByPopcat || stratifyBySexcat) && ((stratifyM1Area || stratifyM2Area || stratifyM3Area || stratifyMarea || stratifyByPopcat) || stratifyBySexcat);
			foreach (var sk in stratifiedData.Keys)
			{
				foreach (var indicator in indicators)
				{
					// The observed rate must come first, because the risk-adjusted step reads OA.
					CalculateAreaIndicatorObservedRate(operators, stratifiedData, sk, indicator);

					if (calculateAreaReport)
					{
						CalculateAreaIndicatorRARate(stratifiedData, ARRAYA3, ARRAYA2, sk, indicator, suppressRAData);
					}
				}
			}

			if (stratifyMarea || stratifyByPopcat || stratifyBySexcat || stratifyM1Area || stratifyM2Area || stratifyM3Area)
				CalculateTotalRow(operators, stratifiedData, indicators, totalRow, totalRowKey, calculateAreaReport);

			return (stratifiedData, key2);
		}

		/// <summary>
		/// Derives from the summed TA, PA, EHATA and PHATA: EA the expected rate, OERA observed
		/// over expected, RA the risk-adjusted rate, SEA its standard error and VARA its variance,
		/// SNA the shrinkage weight, SA the smoothed rate, XA its error term, and 90% and 95%
		/// limits. Each output column is created as null first, so it exists even when a guard
		/// skips its formula.
		/// </summary>
		private static void CalculateAreaIndicatorRARate(Dictionary<string, Dictionary<string, double?>> reportData,
			Dictionary<string, double> ARRAYA3, Dictionary<string, double> ARRAYA2, string key, string indicator,
			bool suppressRAData, bool calculateTotal = false)
		{
			var OA = "OA" + indicator;
			var PA = "PA" + indicator;
			var EA = "EA" + indicator;

			if (!reportData[key].ContainsKey(EA))
			{
				reportData[key].Add(EA, null);
			}

			if (reportData[key]["EHATA" + indicator] != null && reportData[key][PA] != null)
			{
				// Expected rate is expected count over population, e.g. 60 expected in 5000 people
				// gives 0.012.
				reportData[key][EA] = reportData[key]["EHATA" + indicator] / reportData[key][PA];
			}

			var RA = "RA" + indicator;
			var VARA = "VARA" + indicator;
			var SNA = "SNA" + indicator;
			var SA = "SA" + indicator;
			var XA = "XA" + indicator;
			var SEA = "SEA" + indicator;
			var REFR = "REFR" + indicator;
			var OERA = "OERA" + indicator;

			if (!reportData[key].ContainsKey(OERA))
			{
				reportData[key].Add(OERA, null);
			}

			if (!reportData[key].ContainsKey(SEA))
			{
				reportData[key].Add(SEA, null);
			}

			if (!reportData[key].ContainsKey(RA))
			{
				reportData[key].Add(RA, null);
			}

			if (!reportData[key].ContainsKey(XA))
			{
				reportData[key].Add(XA, null);
			}

			if (!reportData[key].ContainsKey(VARA))
			{
				reportData[key].Add(VARA, null);
			}

			if (!reportData[key].ContainsKey(SNA))
			{
				reportData[key].Add(SNA, null);
			}

			if (!reportData[key].ContainsKey(SA))
			{
				reportData[key].Add(SA, null);
			}

			// REFR is written with the indexer, which adds the column when it is absent.
			reportData[key][REFR] = ARRAYA3[indicator];

			// On the full path RA scales OERA by the reference rate: OA 0.012 over EA 0.010 gives
			// OERA 1.2 and, with reference 0.011, RA 0.0132.
			if (!suppressRAData)
			{
				if (reportData[key][OA] != null && reportData[key][EA] != null && reportData[key][EA] != 0)
				{
					reportData[key][OERA] = reportData[key][OA] / reportData[key][EA];
					reportData[key][RA] = (reportData[key][OA] / reportData[key][EA]) * ARRAYA3[indicator];
				}

				if (reportData[key][EA] != null && reportData[key][EA] != 0 && reportData[key][PA] != null && reportData[key][PA] != 0 && reportData[key]["PHATA" + indicator] != null && reportData[key]["PHATA" + indicator] >= 0)
				{
					// The standard error scales the root of PHATA by reference over expected rate
					// and by 1/PA. SNA = ARRAYA2 / (ARRAYA2 + VARA) weights RA against the
					// reference in SA, so a small variance keeps SA near RA and a large one pulls
					// it toward the reference.
					reportData[key][SEA] = ((ARRAYA3[indicator] / reportData[key][EA]) * (1 / (double)reportData[key][PA])) * Math.Sqrt((double)reportData[key]["PHATA" + indicator]);
					reportData[key][VARA] = reportData[key][SEA] * reportData[key][SEA];
					reportData[key][SNA] = ARRAYA2[indicator] / (ARRAYA2[indicator] + reportData[key][VARA]);
					if (reportData[key][SNA] != null)
					{
						if (reportData[key][RA] != null)
						{
							reportData[key][SA] = (double)reportData[key][RA] * (double)reportData[key][SNA] + (1 - (double)reportData[key][SNA]) * ARRAYA3[indicator];
						}
						// XA = sqrt(ARRAYA2 × (1 − SNA)).
						reportData[key][XA] = Math.Sqrt(ARRAYA2[indicator] - (double)reportData[key][SNA] * ARRAYA2[indicator]);
					}
				}
			}
			else
			{
				// On the suppressed path (POPCAT or SEXCAT strata), RA is the plain
				// observed-to-expected ratio, its standard error drops the reference factor, and
				// SNA, SA and XA stay null. This guard needs PHATA to be non-zero, where the full
				// path accepts zero.
				if (reportData[key][OA] != null && reportData[key][EA] != null && reportData[key][EA] != 0)
				{
					reportData[key][OERA] = reportData[key][OA] / reportData[key][EA];
					reportData[key][RA] = reportData[key][OA] / reportData[key][EA];
				}

				if (reportData[key][EA] != null && reportData[key][EA] != 0 && reportData[key][PA] != null && reportData[key][PA] != 0 && reportData[key]["PHATA" + indicator] != null && reportData[key]["PHATA" + indicator] != 0)
				{
					reportData[key][SEA] = ((1 / (double)reportData[key][EA]) * ((1 / (double)reportData[key][PA]))) * Math.Sqrt((double)reportData[key]["PHATA" + indicator]);
					reportData[key][VARA] = reportData[key][SEA] * reportData[key][SEA];
				}
			}

			var L90A = "L90A" + indicator;
			var U90A = "U90A" + indicator;
			var L95A = "L95A" + indicator;
			var U95A = "U95A" + indicator;

			if (!reportData[key].ContainsKey(L90A))
			{
				reportData[key].Add(L90A, null);
			}
			if (!reportData[key].ContainsKey(U90A))
			{
				reportData[key].Add(U90A, null);
			}
			if (!reportData[key].ContainsKey(L95A))
			{
				reportData[key].Add(L95A, null);
			}
			if (!reportData[key].ContainsKey(U95A))
			{
				reportData[key].Add(U95A, null);
			}

			// Limits use the normal multipliers 1.645 (90%) and 1.96 (95%) around RA, and lower
			// limits below 0 are set to 0. For example, RA 0.01 with SEA 0.008 gives L95A 0 and
			// U95A 0.02568.
			if (reportData[key][RA] != null && reportData[key][SEA] != null)
			{
				reportData[key][L90A] = (double)reportData[key][RA] - 1.645 * (double)reportData[key][SEA];
				if (reportData[key][L90A] < 0)
					reportData[key][L90A] = 0;
				reportData[key][U90A] = (double)reportData[key][RA] + 1.645 * (double)reportData[key][SEA];
				reportData[key][L95A] = (double)reportData[key][RA] - 1.96 * (double)reportData[key][SEA];
				if (reportData[key][L95A] < 0)
					reportData[key][L95A] = 0;
				reportData[key][U95A] = (double)reportData[key][RA] + 1.96 * (double)reportData[key][SEA];
			}

			// For strata on the full path, rates and limits above 1 are capped at 1; the total row
			// (calculateTotal) and suppressed strata keep their uncapped values.
			if (!suppressRAData && !calculateTotal)
			{
				if (reportData[key][L90A] != null && (double)reportData[key][L90A] > 1)
					reportData[key][L90A] = 1;
				if (reportData[key][U90A] != null && (double)reportData[key][U90A] > 1)
					reportData[key][U90A] = 1;
				if (reportData[key][L95A] != null && (double)reportData[key][L95A] > 1)
					reportData[key][L95A] = 1;
				if (reportData[key][U95A] != null && (double)reportData[key][U95A] > 1)
					reportData[key][U95A] = 1;
				if (reportData[key][RA] != null && (double)reportData[key][RA] > 1)
					reportData[key][RA] = 1;
				if (reportData[key][SA] != null && (double)reportData[key][SA] > 1)
					reportData[key][SA] = 1;
			}
		}

		/// <summary>
		/// OA = TA / PA. If either sum is null, OA stays null.
		/// </summary>
		private static void CalculateAreaIndicatorObservedRate(Operators operators, Dictionary<string, Dictionary<string, double?>> stratifiedData, string sk, string indicator)
		{
			var OA = "OA" + indicator;
			var TA = "TA" + indicator;
			var PA = "PA" + indicator;

			if (!stratifiedData[sk].ContainsKey(OA))
			{
				stratifiedData[sk].Add(OA, null);
			}

			if (stratifiedData[sk][TA] != null && stratifiedData[sk][PA] != null)
			{
				stratifiedData[sk][OA] = stratifiedData[sk][TA] / stratifiedData[sk][PA];
			}
		}

		/// <summary>
		/// Sums TA, PA, EHATA and PHATA over all strata, chosen by column-name prefix, into the
		/// total row, then recomputes its rates from those sums on the full risk-adjusted path.
		/// Every other column is added as 0 and stays 0 unless recomputed, so POP and POPX read 0
		/// in the total row.
		/// </summary>
		private static void CalculateTotalRow(Operators operators, Dictionary<string, Dictionary<string, double?>> stratifiedData, List<string> indicators, Dictionary<string, Dictionary<string, double?>> totalRow, string totalRowKey, bool calculateAreaReport)
		{
			Dictionary<string, double> ARRAYA3 = operators.GetControlVar("USE_SES") == "0" ? RADictionary.ARRYA3 : RADictionary.ARRYA3_SES;
			Dictionary<string, double> ARRAYA2 = operators.GetControlVar("USE_SES") == "0" ? RADictionary.ARRYA2 : RADictionary.ARRYA2_SES;

			if (stratifiedData.Keys.Count > 0)
			{
				foreach (var key in stratifiedData.Keys)
				{
					foreach (var column in stratifiedData[key].Keys)
					{
						if (!totalRow[totalRowKey].ContainsKey(column))
							totalRow[totalRowKey].Add(column, 0);
						if (column.StartsWith("TA") || column.StartsWith("PA") || column.StartsWith("EHATA") || column.StartsWith("PHATA"))
							totalRow[totalRowKey][column] = totalRow[totalRowKey][column] + (stratifiedData[key][column] != null ? stratifiedData[key][column] : 0);
					}
				}

				foreach (var indicator in indicators)
				{
					CalculateAreaIndicatorObservedRate(operators, totalRow, totalRowKey, indicator);
					if (calculateAreaReport)
						CalculateAreaIndicatorRARate(totalRow, ARRAYA3, ARRAYA2, totalRowKey, indicator, false, true);
				}
			}
		}

		/// <summary>
		/// Fetches the PQE stratifier codes for all three metro levels in one call and builds, per
		/// level, a map from county code to formatted area. A level with no codes gets no entry,
		/// and a duplicate code within one level makes ToDictionary throw.
		/// </summary>
		private static Dictionary<string, Dictionary<string, string>> ReadMetroAreaData()
		{
			ReportService reportService = new();
			Dictionary<string, Dictionary<string, string>> MAreaFormatRecords = [];
			var MAreaLevel = new[] { "M1AREA", "M2AREA", "M3AREA" };
			var mAreaDescription = reportService.GetStratifierCodes("PQE", String.Join(",", MAreaLevel));
			foreach (var mAreaLevel in MAreaLevel)
			{
				var mAreaLevelFormats = mAreaDescription.Where(m => m.Name == mAreaLevel).ToList();
				if (mAreaLevelFormats.Any())
				{
					MAreaFormatRecords[mAreaLevel] = mAreaLevelFormats.ToDictionary(m => m.Code, m => m.FmtResult);
				}
			}
			return MAreaFormatRecords;
		}

		/// <summary>
		/// Maps county codes to POVCAT values. A code shorter than five characters gets one leading
		/// zero, so "1001" becomes "01001" to match the padded county keys; Add throws on a code
		/// repeated after padding.
		/// </summary>
		private static Dictionary<string, string> ReadPOVCATData()
		{
			ReportService reportService = new();
			Dictionary<string, string> povCatRecords = [];
			var povCatFormats = reportService.GetStratifierCodes("PQE", "POVCAT");

			foreach (var qIFormat in povCatFormats)
			{
				qIFormat.Code = qIFormat.Code.Length < 5 ? "0" + qIFormat.Code : qIFormat.Code;
				povCatRecords.Add(qIFormat.Code, qIFormat.FmtResult);
			}
			return povCatRecords;
		}

		/// <summary>
		/// Computes the modelled probability for one record from a logit. The logit sums the
		/// intercept, FEMALE when SEXCAT is "2", AGECAT&lt;popcat&gt; plus FAGECAT&lt;popcat&gt;
		/// for females, and POVCAT&lt;povcat&gt; unless USE_SES is "1" and the category parses to
		/// 0. Missing terms add 0, except FEMALE, which must exist. EHAT is the logistic transform:
		/// a logit of 0 gives 0.5, and a logit of −2 gives about 0.119.
		/// </summary>
		private static void CalculateAreaRAReport(Operators operators, Dictionary<string, Dictionary<string, double?>> popfileRecords, Dictionary<string, Dictionary<string, double>> covariantes, string povCat, string popCat, string sexCat, string indicator, string pk, bool isStateWithVisitLink = true)
		{
			Dictionary<string, double> covariateValues = covariantes[indicator];
			var L90 = (covariateValues.ContainsKey("INTERCEPT") ? covariateValues["INTERCEPT"] : 0)
								+ (sexCat == "2" ? covariateValues["FEMALE"] : 0)
								+ ((int.TryParse(popCat, out int popcatInt) && covariateValues.ContainsKey("AGECAT" + popCat)) ? covariateValues["AGECAT" + popCat] + (((sexCat == "2" && covariateValues.ContainsKey("FAGECAT" + popCat))) ? covariateValues["FAGECAT" + popCat] : 0d) : 0)
								+ ((covariateValues.ContainsKey("POVCAT" + povCat) && !(operators.GetControlVar("USE_SES") == "1" && int.TryParse(povCat, out var povCatInt) && povCatInt == 0)) ? covariateValues["POVCAT" + povCat] : 0);
			var EHAT = Math.Exp(L90) / (1 + Math.Exp(L90));

			var EHATA = "EHATA" + indicator;

			// EHATA is always added as a column, but outside listed states (PQ05 only) it stays
			// null, and the record is then skipped when probabilities are rescaled.
			if (!popfileRecords[pk].ContainsKey(EHATA))
				popfileRecords[pk].Add(EHATA, null);
			if (!isStateWithVisitLink)
				return;
			popfileRecords[pk][EHATA] = EHAT;
		}

		/// <summary>
		/// Sets PA and TA for one record and indicator. PA is POPX for PQ03 and POP otherwise, and
		/// TA takes the numerator count for the same key, staying 0 when none exists. Outside the
		/// indicator's age categories both are null, and for PQ05 outside listed states both stay
		/// null.
		/// </summary>
		private static void CalculateAreaObservedReport(Dictionary<string, Dictionary<string, double>> numeratorCount, Dictionary<string, Dictionary<string, double?>> popfileRecords, string[] POPCAT, string popCat, string indicator, string pk, bool isStateWithVisitLink = true)
		{
			var PA = "PA" + indicator;
			var TA = "TA" + indicator;
			if (!popfileRecords[pk].ContainsKey(PA))
			{
				popfileRecords[pk].Add(PA, null);
			}

			// TA starts at 0 so a county with no events still counts as zero observed, unless its
			// state is excluded.
			if (!popfileRecords[pk].ContainsKey(TA))
			{
				popfileRecords[pk].Add(TA, 0);
				if (!isStateWithVisitLink)
					popfileRecords[pk][TA] = null;
			}

			if (!isStateWithVisitLink)
				return;

			popfileRecords[pk][PA] = indicator == "PQ03" ? popfileRecords[pk]["POPX"] : popfileRecords[pk]["POP"];

			if (POPCAT.Contains(popCat))
			{
				if (numeratorCount.ContainsKey(pk) && numeratorCount[pk].ContainsKey(TA))
				{
					popfileRecords[pk][TA] = numeratorCount[pk][TA];
				}
			}
			else
			{
				popfileRecords[pk][TA] = null;
				popfileRecords[pk][PA] = null;
			}
		}

		/// <summary>
		/// Loads logistic coefficients per indicator from Data/ParmFiles beside the assembly;
		/// "PQ01" becomes file stem "PQE01", with the SES file used when USE_SES is "1". Column 0,
		/// upper-cased, names the covariate and column 2 holds its value. Rows whose third field
		/// does not parse, such as a text header, are skipped, and the first row for a name wins.
		/// </summary>
		private static Dictionary<string, Dictionary<string, double>> ReadCovariatsData(List<string> indicators, Operators operators)
		{
			Dictionary<string, Dictionary<string, double>> covariates = [];
			foreach (var key in indicators)
			{
				var fileName = key.Insert(2, "E");
				var inputFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "ParmFiles", operators.GetControlVar("USE_SES") == "1" ? fileName + "_Area_Covariates_SES_v2024.csv" : fileName + "_Area_Covariates_v2024.csv");
				if (!covariates.ContainsKey(key))
				{
					covariates.Add(key, []);
				}
				using StreamReader reader = new(inputFile);
				using CsvReader csvReader = new(reader);
				string covCode;
				double value;
				while (csvReader.Read())
				{
					covCode = csvReader.GetField(0).ToUpper();
					if (!covariates[key].ContainsKey(covCode) && double.TryParse(csvReader.GetField(2), out value))
						covariates[key].Add(covCode, value);
				}
			}
			return covariates;
		}

		/// <summary>
		/// Loads the JSON file PQE_NumeratorCount.qualanix from the input file's folder; the input
		/// file itself is used only for its directory. The file's keys have three comma-separated
		/// parts, the first a county code. For each such key it records the five-digit county with
		/// its state value and, for each requested metro level, its area. With no numerator file
		/// all three results are empty, and progress covers 0–20.
		/// </summary>
		internal static (Dictionary<string, Dictionary<string, double>>, Dictionary<string, string>, Dictionary<string, Dictionary<string, string>>) ReadAreaInputFile(string inputFile, string stratList, IProgress<double> progress)
		{
			Dictionary<string, Dictionary<string, double>> NumeratorCount = [];
			Dictionary<string, string> AreaRecords = [];
			Dictionary<string, Dictionary<string, string>> CountyRecords = [];

			var numeratorCountFile = Path.Combine(new FileInfo(inputFile).DirectoryName!, "PQE_NumeratorCount.qualanix");
			Dictionary<string, Dictionary<string, string>> MAreaFormatRecords = ReadMetroAreaData();
			bool stratifyM1Area = stratList.IndexOf("M1AREA") != -1,
				 stratifyM2Area = stratList.IndexOf("M2AREA") != -1,
				 stratifyM3Area = stratList.IndexOf("M3AREA") != -1;
			var records = 0;
			if (File.Exists(numeratorCountFile))
			{
				NumeratorCount = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(numeratorCountFile));
				if (NumeratorCount.Keys.Count > 0)
				{
					var totalrecords = NumeratorCount.Count;
					Dictionary<string, string> metroAreaRecords;
					foreach (var county in NumeratorCount.Keys)
					{
						metroAreaRecords = [];
						string metroArea, state;
						var innerCountyIndices = county.Split(',', StringSplitOptions.RemoveEmptyEntries);
						// Keys with any other number of non-empty parts are counted for progress
						// but add no county.
						if (innerCountyIndices.Count() == 3)
						{
							metroArea = GetMetroAreaInfo(innerCountyIndices[0]);
							if (stratifyM1Area)
								metroAreaRecords.Add("M1AREA", GetMetroAreaInfo(innerCountyIndices[0], "1", MAreaFormatRecords));

							if (stratifyM2Area)
								metroAreaRecords.Add("M2AREA", GetMetroAreaInfo(innerCountyIndices[0], "2", MAreaFormatRecords));

							if (stratifyM3Area)
								metroAreaRecords.Add("M3AREA", GetMetroAreaInfo(innerCountyIndices[0], "3", MAreaFormatRecords));

							// State is the first two digits of the padded county code, e.g. "01"
							// from "01001"; an unknown state maps to an empty string.
							state = metroArea[..2];
							var location = RADictionary.FIPSTATE.ContainsKey(state) ? RADictionary.FIPSTATE[state] : string.Empty;
							if (!AreaRecords.ContainsKey(metroArea))
								AreaRecords.Add(metroArea, location);

							if (!CountyRecords.ContainsKey(metroArea))
								CountyRecords.Add(metroArea, metroAreaRecords);
						}
						records++;
						if (records % 500 == 0 || records == totalrecords)
						{
							double temp_value1 = Math.Ceiling((double)(totalrecords == 0 ? 0 : 0 + (records * 20 / totalrecords)));
							progress.Report(temp_value1);
						}
					}
				}
			}
			return (NumeratorCount, AreaRecords, CountyRecords);
		}
		/// <summary>
		/// Maps a county code to its area at a metro level, looking codes up with leading zeros
		/// removed. Level 1 falls back to that trimmed code; levels 2 and 3 and the default fall
		/// back to the code left-padded to five digits ("1001" → "01001").
		/// </summary>
		private static string GetMetroAreaInfo(string fipstco, string metroAreaLevel = "0", Dictionary<string, Dictionary<string, string>>? mAreaFormatRecords = null)
		{
			var fipstcoTrimmed = fipstco.TrimStart('0');
			return metroAreaLevel switch
			{
				"1" => (mAreaFormatRecords != null && mAreaFormatRecords.ContainsKey("M1AREA") && mAreaFormatRecords["M1AREA"].ContainsKey(fipstcoTrimmed)) ? mAreaFormatRecords["M1AREA"][fipstcoTrimmed] : fipstcoTrimmed,
				"2" => (mAreaFormatRecords != null && mAreaFormatRecords.ContainsKey("M2AREA") && mAreaFormatRecords["M2AREA"].ContainsKey(fipstcoTrimmed)) ? mAreaFormatRecords["M2AREA"][fipstcoTrimmed] : fipstco.PadLeft(5, '0'),
				"3" => (mAreaFormatRecords != null && mAreaFormatRecords.ContainsKey("M3AREA") && mAreaFormatRecords["M3AREA"].ContainsKey(fipstcoTrimmed)) ? mAreaFormatRecords["M3AREA"][fipstcoTrimmed] : fipstco.PadLeft(5, '0'),
				_ => fipstco.PadLeft(5, '0')
			};
		}
		/// <summary>
		/// Reads the fixed-width POPFILE.txt and, for counties in areaRecords, sums the chosen
		/// year's population into records keyed "county,POPCAT,SEXCAT". Rows that differ only in
		/// RACECAT are added together. A popYear outside 2000–2023 has no column, and its lookup
		/// throws.
		/// </summary>
		internal static Dictionary<string, Dictionary<string, double?>> ReadPopFileData(string popYear, Dictionary<string, string> areaRecords, IProgress<double> progress)
		{
			var PopfileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "ParmFiles", "POPFILE.txt");
			// Offsets are accumulated in this initializer's order, so the fields must stay in file
			// column order: FIPSTCO 0–4, SEXCAT 5–6, POPCAT 7–9, RACECAT 10–11, then seven-wide
			// years from 12, e.g. POP_2001 at 19.
			Dictionary<string, int> fileFormat = new()
			{
				{ "FIPSTCO" ,5 },
				{ "SEXCAT",2 },
				{ "POPCAT",3 },
				{ "RACECAT",2 },
				{ "POP_2000",7 },
				{ "POP_2001",7 },
				{ "POP_2002",7 },
				{ "POP_2003",7 },
				{ "POP_2004",7 },
				{ "POP_2005",7 },
				{ "POP_2006",7 },
				{ "POP_2007",7 },
				{ "POP_2008",7 },
				{ "POP_2009",7 },
				{ "POP_2010",7 },
				{ "POP_2011",7 },
				{ "POP_2012",7 },
				{ "POP_2013",7 },
				{ "POP_2014",7 },
				{ "POP_2015",7 },
				{ "POP_2016",7 },
				{ "POP_2017",7 },
				{ "POP_2018",7 },
				{ "POP_2019",7 },
				{ "POP_2020",7 },
				{ "POP_2021",7 },
				{ "POP_2022",7 },
				{ "POP_2023",7 }
			};

			popYear = string.Format("POP_" + popYear);
			Dictionary<string, string> popfileData = [];
			Dictionary<string, Dictionary<string, double?>> popfileRecords = [];
			double popfile, popfilex;
			Dictionary<string, double?> temp1;
			string record;
			var counter = 0;
			// The file is read an extra time just to count lines (header included) for progress,
			// which covers 20–60.
			var totalrecords = File.ReadAllLines(PopfileName).Length;
			using StreamReader readFile1 = new(PopfileName);
			{
				// Skips the header line.
				readFile1.ReadLine();
				int start = 0;
				string value = "";
				while (!readFile1.EndOfStream)
				{
					popfileData = [];
					start = 0;
					record = readFile1.ReadLine()!;

					foreach (var frmt in fileFormat)
					{
						value = record.Substring(start, frmt.Value).Trim();
						if (!popfileData.ContainsKey(frmt.Key))
							popfileData.Add(frmt.Key, value);
						else
							popfileData[frmt.Key] = value;
						start += frmt.Value;
						if (frmt.Key.Equals("FIPSTCO"))
						{
							// MAREA is the five-digit padded county code, matching the keys of
							// areaRecords.
							popfileData.Add("MAREA", GetMetroAreaInfo(value));
						}
					}

					if (popfileData["POPCAT"] != null && popfileData[popYear] != null)
					{
						popfileData["POP"] = popfileData[popYear];
						if (double.TryParse(popfileData[popYear], out var res))
						{
							// POPX equals POP except in POPCAT "1", where it is scaled by 0.95 and
							// rounded, e.g. 1000 becomes 950; PQ03 uses POPX as its population.
							if (popfileData["POPCAT"].ToString() == "1")
							{
								res = Math.Round((res * 0.95));
							}
							popfileData["POPX"] = res.ToString();
						}
					}

					if (areaRecords.Keys.Contains(popfileData["MAREA"]))
					{
						var key = $"{popfileData["MAREA"]},{popfileData["POPCAT"]},{popfileData["SEXCAT"]}";

						if (double.TryParse(popfileData["POP"], out popfile) && double.TryParse(popfileData["POPX"], out popfilex))
						{
							if (!popfileRecords.ContainsKey(key))
							{
								temp1 = new Dictionary<string, double?>
								{
									{ "POP", popfile },
									{ "POPX", popfilex }
								};
								popfileRecords.Add(key, temp1);
							}
							else
							{
								popfileRecords[key]["POP"] = popfileRecords[key]["POP"] + popfile;
								popfileRecords[key]["POPX"] = popfileRecords[key]["POPX"] + popfilex;
							}
						}
					}
					counter++;
					if (counter % 10000 == 0 || counter == totalrecords)
					{
						double temp_value1 = Math.Ceiling((double)(totalrecords == 0 ? 20 : 20 + (counter * 40 / totalrecords)));
						progress.Report(temp_value1);
					}
				}
			}
			return popfileRecords;
		}
		#endregion

		/// <summary>
		/// Loads PQE_AreaRA.csv or PQE_AreaObserved.csv from the output folder into a DataTable and
		/// writes it, through CombineDataTables, to Area_Combined.csv. The output has a header of
		/// column names, then each row's values joined by commas without quoting.
		/// </summary>
		internal static void PostProcessingReport(string outputLocation, string stratList, bool isRA)
		{
			Dictionary<string, DataTable> reportData = [];
			var selectstratifier = isRA ? "RA" : "Observed";
			var file = "PQE_Area" + selectstratifier + ".csv";
			using var readFile = new StreamReader(Path.Combine(outputLocation, file));
			using var csv = new CsvReader(readFile);
			using var dr = new CsvDataReader(csv);
			DataTable dt = new();
			dt.Load(dr);
			reportData.Add($"PQE_{selectstratifier}", dt);

			var combinedData = new DataTable();
			if (reportData.Count >= 1)
			{
				// With a single table the combiner returns it unchanged, so the output repeats the
				// input's columns and rows.
				combinedData = CombineDataTables(reportData, stratList.Split(",").ToList());
			}
			using var writeFile = new StreamWriter(Path.Combine(outputLocation, "Area_Combined.csv"));
			writeFile.WriteLine(String.Join(",", combinedData.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()));
			var rows = combinedData.Rows.Cast<DataRow>().Select(x => x).ToList();
			foreach (DataRow dr1 in rows)
			{
				var drowdata = new List<string>();
				foreach (DataColumn dc1 in combinedData.Columns)
				{
					drowdata.Add(dr1[dc1].ToString()!);
				}
				writeFile.WriteLine(String.Join(",", drowdata));
			}
		}

		/// <summary>
		/// Merges tables on the stratifier columns. Output columns are the non-empty stratifiers
		/// followed by every other column name, sorted, leaving out any containing "TYPE". Rows of
		/// the first table are copied. A row of a later table fills only the empty cells of the
		/// first row with equal stratifier values, or is appended when no row matches.
		/// </summary>
		private static DataTable CombineDataTables(Dictionary<string, DataTable> reportData, List<string> selectStrats)
		{
			DataTable resultData = new();
			if (reportData.Count == 1)
			{
				resultData = reportData.FirstOrDefault().Value;
			}
			else
			{
				var allcolumns = new List<string>();
				foreach (var item in reportData)
				{
					var columnsFromDataTable = item.Value.Columns.Cast<DataColumn>().Where(x => !allcolumns.Contains(x.ColumnName) && !selectStrats.Contains(x.ColumnName) && x.ColumnName.IndexOf("TYPE") < 0).Select(x => x.ColumnName).ToList();
					allcolumns = allcolumns.Concat(columnsFromDataTable).OrderBy(c => c).ToList();
				}

				allcolumns = selectStrats.Where(wh => wh != "").Concat(allcolumns).ToList();

				foreach (var col in allcolumns)
				{
					resultData.Columns.Add(col);
				}

				var i = 0;
				foreach (var rdt in reportData.Select(r => r.Value))
				{
					i++;
					foreach (DataRow rdr in rdt.Rows)
					{
						if (i == 1)
						{
							var nRow = resultData.NewRow();
							foreach (DataColumn row in rdt.Columns)
							{
								if (row.ColumnName.ToUpper().IndexOf("TYPE") < 0)
									nRow[row.ColumnName] = rdr[row.ColumnName];
							}
							resultData.Rows.Add(nRow);
						}
						else
						{
							var tempRows = resultData.Rows.Cast<DataRow>().Select(x => x).ToList();
							foreach (var strat in selectStrats.Where(wh => wh != ""))
							{
								// Narrows the candidate rows by each stratifier in turn, comparing
								// values as strings.
								tempRows = tempRows.Where(x => x[strat].ToString() == rdr[strat].ToString()).Select(x => x).ToList();
							}
							if (tempRows.Count() > 0)
							{
								var drow = tempRows.FirstOrDefault();

								foreach (DataColumn row in rdt.Columns)
								{
									if (row.ColumnName.ToUpper().IndexOf("TYPE") < 0 && (drow[row.ColumnName] == null || string.IsNullOrEmpty(drow[row.ColumnName].ToString())))
										drow[row.ColumnName] = rdr[row.ColumnName];
								}
							}
							else
							{
								var ndr = resultData.NewRow();
								foreach (DataColumn row in rdt.Columns)
								{
									if (row.ColumnName.ToUpper().IndexOf("TYPE") < 0)
										ndr[row.ColumnName] = rdr[row.ColumnName];
								}
								resultData.Rows.Add(ndr);
							}
						}
					}
				}
			}
			return resultData;
		}
	}
}
