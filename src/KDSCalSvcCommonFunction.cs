/*
 * Expands a back-calculation function into account-fetch formulas, one for each combination of
 * dimension values, and groups them into sub-formulas of bounded size. AnalyseReAcctFormula reads
 * the function's parameters. It uses GetAcctNumberWithDimeArray and GetAcctNumberWithCToDimeInfos
 * to split the account formula into account tokens and their dimension lists, and asks
 * GetCartesianFlexInfos for the value combinations. It then rewrites each account token as an
 * Acct(...) call or Const(0), wraps each rewritten formula in Max(...,0) or Min(...,0), and chains
 * the terms with '+'. The result is stored in CallContext under a key built from the function's
 * FunctionKey, so a later call with the same key in the same call context reuses it. Temporary
 * tables recorded during the expansion are dropped before the method returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSCaculateService
{
    [HotUpdate]
    public partial class KDSCalSvcCommonFunction
    {
        /// <summary>
        /// 解析反算公式，按维度组合展开为取数子公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strReAcctFormula"></param>
        /// <param name="flexItemSchema"></param>
        /// <returns>第一个为拆分后的子公式集合，第二个为反算后的取数公式集合</returns>

        public static Tuple<List<string>, List<string>> AnalyseReAcctFormula(Context ctx, string strReAcctFormula, DynamicObjectCollection flexItemSchema = null)
        {
            // Only the first function found in the expression is analysed; any further functions
            // in the string are ignored.
            Expression expression = new Expression(strReAcctFormula);
            return AnalyseReAcctFormula(ctx, expression.ListFunctions[0], flexItemSchema);
        }

        /// <summary>
        /// ParamerValue is read at indexes 0 to 3: the account formula with its dimension lists,
        /// the control-dimension formula (blank turns control off), the fetch type, and an integer
        /// cast to NetWorthType. Item1 of the result holds the '+'-chained sub-formulas and Item2
        /// the distinct Acct(...) calls used in them.
        /// </summary>
        public static Tuple<List<string>, List<string>> AnalyseReAcctFormula(Context ctx, FunctionExpression funcReAcct, DynamicObjectCollection flexItemSchema = null)
        {
            Tuple<List<string>, List<string>> result = null;
            // 先从线程缓存获取，减少不必要的全量获取计算；
            // 原因是取数公式解析函数被取数服务中调用时会被多次调用，而加载自身账套全量的分析计算数据量大又重复，而执行过程中可以产生一些临时表数据，尽可能用缓存重复利用；
            string cacheKey = GetCacheKey(ctx, $"{funcReAcct.FunctionKey}", "AnalyseReAcctFormula");
            // flexItemSchema takes no part in the key, so a cached result is returned even when a
            // different schema is passed. The cached Tuple instance itself is handed back, so
            // every caller with this key shares the same two lists.
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                // 系统多租户，线程内数据共享时，可以直接返回
                result = cacheData as Tuple<List<string>, List<string>>;
                return result;
            }

            // The schema is loaded only on a cache miss when the caller passed none, and it is
            // used only to build the control-dimension map.
            if (flexItemSchema == null)
            {
                flexItemSchema = GetFlexItemSchema(ctx);
            }

            string strOriReAcctFormula = funcReAcct.ParamerValue[0];
            // For example, "[1001]|[X001~+~A]|[X002~+~B]+[1002]" maps "[1001]" to
            // ("[X001~+~A]|[X002~+~B]", ["[X001~+~A]","[X002~+~B]"]) and "[1002]" to an empty
            // string and an empty array.
            Dictionary<string, Tuple<string, string[]>> mapAcctNumberWithCToDimeInfos = GetAcctNumberWithCToDimeInfos(strOriReAcctFormula);

            string strReAcctFormula = strOriReAcctFormula;

            // 维度控制开关
            string strControlDimeFormula = funcReAcct.ParamerValue[1];
            bool isControlDimeFormula = !string.IsNullOrWhiteSpace(strControlDimeFormula);

            string mainDimeNumber = string.Empty;
            Tuple<Dictionary<Tuple<string, string>, string>, Dictionary<string, string>> mapControlDimeInfo = null;
            List<string> shouldReturnAccts = new List<string>();
            Dictionary<string, Tuple<string, string[]>> mapExceptShouldCacuAcctInfos = new Dictionary<string, Tuple<string, string[]>>();
            // With control on, mapExceptShouldCacuAcctInfos ends up holding every account. Those
            // whose dimension list mentions the main dimension code are added first and are also
            // listed in shouldReturnAccts; the second loop appends the rest.
            if (isControlDimeFormula)
            {
                mapControlDimeInfo = GetDimensionDetailMap(ctx, flexItemSchema, strControlDimeFormula);
                // 根据维度控制开关，确定维度变量所在的维度明细【维度明细编码】
                mainDimeNumber = strControlDimeFormula.Split(new string[] { "]:[" }, StringSplitOptions.RemoveEmptyEntries)[0].TrimStart('[');
               
                foreach (var kv in mapAcctNumberWithCToDimeInfos)
                {
                    string[] dimeInfoContainVariable = kv.Value.Item2;
                    if (dimeInfoContainVariable.Any(d => d.Contains(mainDimeNumber)))
                    {
                        shouldReturnAccts.Add(kv.Key);
                        mapExceptShouldCacuAcctInfos.Add(kv.Key, kv.Value);
                    }
                }
                foreach (var kv in mapAcctNumberWithCToDimeInfos)
                {
                    if(mapExceptShouldCacuAcctInfos.ContainsKey(kv.Key) == false)
                    {
                        mapExceptShouldCacuAcctInfos.Add(kv.Key, kv.Value);
                    }
                }
                
            }


            List<string> arrayDimeInfosInAcctNumber = GetAcctNumberWithDimeArray(strOriReAcctFormula);
            // 关键技巧：将复制公式限定为数子、字母、下划线，这样无需担心含有特殊符号导致的问题
            // 举例子：abc["1234|1111|affect"]+"abc[哈哈@###哈哈@@|zz]@@哈哈哈|#ZZZZ"+abc["1234"]+abc["1234|0"]+abc["1234||||||||||||||||||||"]
            foreach (var item in arrayDimeInfosInAcctNumber)
            {
                // 从 abc["1234|1111|affect"] 得到 abc["1234"]
                string strAcctAbbrNumber = item.Split(new string[] { "]|[" }, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd(']') + "]";
                // 从 abc["1234|1111|affect"] 得到 1111|affect
                string strOriDimeInfo = item.Replace(strAcctAbbrNumber, "");
                // An account without dimensions has no text to remove.
                if (string.IsNullOrEmpty(strOriDimeInfo))
                {
                    // String.Replace throws on an empty search string, so this skip is required
                    // and not only a shortcut.
                    continue;
                }

                // Removing the '|'-prefixed remainder leaves bare account tokens:
                // "[1001]|[X001~+~A]+[1002]" becomes "[1001]+[1002]", which the regex below can
                // then pick up.
                strReAcctFormula = strReAcctFormula.Replace(strOriDimeInfo, "");
            }

            List<string> arrayDimeInfosNotInAcctNumber = new List<string>();
            // 关键技巧：将复制公式限定为数子、字母、下划线，这样无需担心含有特殊符号导致的问题
            // 举例子：abc["1234|1111|affect"]+"abc[哈哈@###哈哈@@|zz]@@哈哈哈|#ZZZZ"+abc["1234"]+abc["1234|0"]+abc["1234||||||||||||||||||||"]
            Regex regex = new Regex(@"\[[\w,\.,\-,_]+\]");
            // The character class accepts letters, digits, '.', '-', '_' and ','. Dimension lists
            // contain "~+~" and would not match, but they were stripped above anyway. A token that
            // occurs twice in the formula is collected twice.
            MatchCollection matchCol = regex.Matches(strReAcctFormula);
            foreach (var item in matchCol)
            {
                arrayDimeInfosNotInAcctNumber.Add(item.ToString());
            }

            // The fetch type is upper-cased, so "c" and "C" both take the "C" branches below.
            string strReAcctFetchType = funcReAcct.ParamerValue[2].ToUpperInvariant();
            NetWorthType reAcctRetType = (NetWorthType)Convert.ToInt32(funcReAcct.ParamerValue[3]);

            // 执行反算变换后，需要先将新的公式放进集合中，根据集合元素个数，拆分成若干个子公式，确保系统不会出现超过200个入参的异常
            HashSet<string> forCacuRealValueInfo = new HashSet<string>();
            // Each entry is one sub-formula of at most a bounded number of Max/Min terms; see the
            // chunking steps below.
            List<string> forCacuRealValueSql = new List<string>();
            StringBuilder sqlBuilder = new StringBuilder();
            // GetCartesianFlexInfos hands this set on to GetFlexToDetailNumberName, and whatever
            // ends up in it is dropped in the finally block, even when an exception occurs.
            HashSet<string> shouldDeleteTmpTables = new HashSet<string>();
            try
            {
                // 如果用户执行了维度控制开关，则维度排序，以明细形式展开
                if (isControlDimeFormula == false)
                {
                    // Only the first account's dimension list drives the combinations, and they
                    // are applied to every account token. An empty formula gives an empty map, and
                    // First then throws InvalidOperationException.
                    KeyValuePair<string, Tuple<string, string[]>> kv = mapAcctNumberWithCToDimeInfos.First();
                    // ~+~索引组
                    List<List<string>> lstCartesianValues = GetCartesianFlexInfos(ctx, strReAcctFetchType, kv.Value.Item2, shouldDeleteTmpTables);
                    int counter = 0;
                    foreach (List<string> lstCartesian in lstCartesianValues)
                    {
                        // A combination such as ["[X001~+~ ~+~A01]","[X002~+~ ~+~B01]"] becomes
                        // "[X001~+~ ~+~A01]|[X002~+~ ~+~B01]", which is appended after the account
                        // number inside Acct(...).
                        string strDimeFormula = string.Join("|", lstCartesian);
                        string strAcctNumber = strReAcctFormula;
                        foreach (var k in arrayDimeInfosNotInAcctNumber)
                        {
                            string strAcctAbbrNumber = k.Trim(new char[] { '[', ']' });
                            string strAcctNumberToRewriteFormula = string.Format("{0}|{1}", strAcctAbbrNumber, strDimeFormula);
                            string strRewritedFormula = string.Empty;
                            // Only the "C" fetch type gets the trailing arguments 1,1; every other
                            // type gets 0,0.
                            if (strReAcctFetchType == "C")
                            {
                                // ReWriteType[2] 中 1:取会计下级科目数据 2:仅取会计科目本身的数据 0:表示手动录入值仅按会计科目明细累计，或者表示关向分析的拆分账目的科目本身不用取数 
                                strRewritedFormula = string.Format("Acct(\"\",\"{0}\",\"{1}\",\"\",0,1,1)", strAcctNumberToRewriteFormula, strReAcctFetchType);
                            }
                            else
                            {
                                strRewritedFormula = string.Format("Acct(\"\",\"{0}\",\"{1}\",\"\",0,0,0)", strAcctNumberToRewriteFormula, strReAcctFetchType);
                            }

                            forCacuRealValueInfo.Add(strRewritedFormula);
                            // Replace substitutes every occurrence of the token, so a repeated
                            // account is rewritten in one pass.
                            strAcctNumber = strAcctNumber.Replace(k, strRewritedFormula);
                        }

                        #region [转换后公式优化：拆分成若干个子公式进行操作]
                        // A combination whose rewritten formula has no Acct call left adds no term
                        // and does not advance the counter.
                        if (strAcctNumber.Contains("Acct"))
                        {
                            if (sqlBuilder.Length > 0)
                            {
                                sqlBuilder.Append("+");
                            }

                            if (reAcctRetType == NetWorthType.Positive)
                            {
                                // Max(abc,0)
                                sqlBuilder.Append($"Max({strAcctNumber},0)");
                            }
                            else
                            {
                                sqlBuilder.Append($"Min({strAcctNumber},0)");
                            }

                            if (counter > 0)
                            {
                                // The flush runs after the term is appended, so the first chunk
                                // holds 101 terms and later chunks 100. For example, 250 terms
                                // give chunks of 101, 100 and 49, the last one added after the
                                // loop.
                                if (counter % 100 == 0)
                                {
                                    forCacuRealValueSql.Add(sqlBuilder.ToString());
                                    sqlBuilder.Clear();
                                }
                            }
                            counter++;
                        }
                        #endregion [转换后公式优化：拆分成若干个子公式进行操作]
                    }

                    // Flushes the terms left after the last full chunk. No entry is added when no
                    // combination produced an Acct call.
                    if (sqlBuilder.Length > 0)
                    {
                        forCacuRealValueSql.Add(sqlBuilder.ToString());
                        sqlBuilder.Clear();
                    }
                }
                else
                {
                    HashSet<string> hasSet = new HashSet<string>();
                    foreach (var kv in mapExceptShouldCacuAcctInfos)
                    {
                        // The key is the text before the first "~+~", e.g. "[X001" for
                        // "[X001~+~A]|[X002~+~B]". Accounts whose dimension string starts with the
                        // same dimension code are expanded only once, by whichever comes first.
                        string dimeInfoWithMainDimeNumber = kv.Value.Item1.Split(new string[] { "~+~" }, StringSplitOptions.RemoveEmptyEntries)[0];
                        if (hasSet.Contains(dimeInfoWithMainDimeNumber))
                        {
                            continue;
                        }
                        hasSet.Add(dimeInfoWithMainDimeNumber);
                        // ~+~索引组
                        List<List<string>> lstCartesianValues = GetCartesianFlexInfos(ctx, strReAcctFetchType, kv.Value.Item2, shouldDeleteTmpTables);
                        // The counter restarts for each account, and the builder is flushed after
                        // each account's combinations, so no sub-formula mixes terms from two
                        // accounts.
                        int counter = 0;
                        foreach (List<string> lstCartesian in lstCartesianValues)
                        {
                            // 交叉组合后科目公式
                            string strDimeFormula = string.Join("|", lstCartesian);
                            // 当前科目公式
                            string strAcctNumber = strReAcctFormula;

                            // The rewrite rules depend on whether the current account carries the
                            // main control dimension. In either branch, a token left unmatched
                            // stays Const(0).
                            if (shouldReturnAccts.Contains(kv.Key))
                            {
                                foreach (var item in arrayDimeInfosNotInAcctNumber)
                                {
                                    string strRewritedFormula = "Const(0)";
                                    string strAcctNumberInFormula = item.Trim(new char[] { '[', ']' });
                                    string strAcctNumberInFormali = string.Empty;
                                    // 如果包含取数变量，可以不管返回的公式有无，直接按照当前组合进行反算
                                    if (shouldReturnAccts.Contains(item))
                                    {
                                        // An account that carries the main dimension takes the
                                        // current combination unchanged.
                                        strAcctNumberInFormali = string.Format("{0}|{1}", strAcctNumberInFormula, strDimeFormula);
                                    }
                                    else if (shouldReturnAccts.Contains(item) == false)
                                    {
                                        // 判断下，主维度控制维度变量下，该维度详细信息在全套包含的账套的详细信息中是否存在，如果不存在，则是全部维度取简化值
                                        // 提交反算仅考虑，取简化值的情况，不考虑取个别值的情况
                                        bool shouldRewrite = false;
                                        // Builds the combination to use for an account without the
                                        // main dimension. Each combination value is replaced by
                                        // the mapped value of each control entry that matches it,
                                        // or kept unchanged when none matches.
                                        StringBuilder controlDimeBuilder = new StringBuilder();
                                        foreach (var keyInfo in lstCartesian)
                                        {
                                            shouldRewrite = false;
                                            if (controlDimeBuilder.Length > 0)
                                            {
                                                controlDimeBuilder.Append("|");
                                            }

                                            foreach (var cctrlDimInfo in mapControlDimeInfo.Item1)
                                            {
                                                // An entry applies when its Key.Item1 equals the
                                                // combination value exactly and its Key.Item2 occurs
                                                // anywhere in this token's dimension string.
                                                if (cctrlDimInfo.Key.Item1 == keyInfo && mapAcctNumberWithCToDimeInfos[item].Item1.Contains(cctrlDimInfo.Key.Item2))
                                                {
                                                    controlDimeBuilder.Append(cctrlDimInfo.Value);
                                                    shouldRewrite = true;
                                                }
                                            }

                                            // A value no mapping matched is kept as it is.
                                            if (!shouldRewrite)
                                            {
                                                controlDimeBuilder.Append(keyInfo);
                                            }
                                        }

                                        string strTempExceptDimeInfo = mapAcctNumberWithCToDimeInfos[item].Item1;
                                        bool isGlobalSimpleValue = true;
                                        string controlDimeString = controlDimeBuilder.ToString();
                                        // Every non-blank part must have its first "~+~" segment,
                                        // e.g. "[X001", present in the token's dimension string.
                                        // Otherwise the token keeps Const(0) instead of fetching a
                                        // combination it has no dimension for.
                                        foreach (var value in controlDimeString.Split(new char[] { '|' }))
                                        {
                                            if (!string.IsNullOrWhiteSpace(value))
                                            {
                                                if (strTempExceptDimeInfo.Contains(value.Split(new string[] { "~+~" }, StringSplitOptions.RemoveEmptyEntries)[0]) == false)
                                                {
                                                    // 如果不包含，就不许重新组合
                                                    isGlobalSimpleValue = false;
                                                    break;
                                                }
                                            }
                                        }

                                        if (isGlobalSimpleValue) // 如果符合重新组合条件
                                        {
                                            // The translated combination, not the raw one, is
                                            // attached to the account number here.
                                            strAcctNumberInFormali = string.Format("{0}|{1}", strAcctNumberInFormula, controlDimeBuilder.ToString());
                                        }
                                    }


                                    // 如果组合变量信息为空，则返回为0
                                    if (!string.IsNullOrWhiteSpace(strAcctNumberInFormali))
                                    {
                                        if (strReAcctFetchType == "C")
                                        {
                                            // ReWriteType[2] 中 1:取会计下级科目数据 2:仅取会计科目本身的数据 0:表示手动录入值仅按会计科目明细累计，或者表示关向分析的拆分账目的科目本身不用取数 
                                            strRewritedFormula = string.Format("Acct(\"\",\"{0}\",\"{1}\",\"\",0,1,1)", strAcctNumberInFormali, strReAcctFetchType);
                                        }
                                        else
                                        {
                                            strRewritedFormula = string.Format("Acct(\"\",\"{0}\",\"{1}\",\"\",0,0,0)", strAcctNumberInFormali, strReAcctFetchType);
                                        }

                                        forCacuRealValueInfo.Add(strRewritedFormula);
                                    }

                                    // A token that got no combination stays Const(0), so it adds
                                    // nothing to the term while keeping the formula's shape.
                                    strAcctNumber = strAcctNumber.Replace(item, strRewritedFormula);
                                }
                            }
                            else
                            {
                                foreach (var item in arrayDimeInfosNotInAcctNumber)
                                {
                                    string strRewritedFormula = "Const(0)";
                                    if (shouldReturnAccts.Contains(item) == false)
                                    {
                                        // If the combination contains any key of the second
                                        // control map, every token of this account stays Const(0)
                                        // for this combination. Tokens in shouldReturnAccts also
                                        // stay Const(0) in this branch.
                                        if (mapControlDimeInfo.Item2.Keys.Any(k => lstCartesian.Contains(k)) == false)
                                        {
                                            // 判断下，主维度控制维度变量下，该维度详细信息在全套包含的账套的详细信息中是否存在，如果不存在，则是全部维度取简化值
                                            string strTempExceptDimeInfo = mapAcctNumberWithCToDimeInfos[item].Item1;
                                            bool isExceptGlobalSimpleValue = true;
                                            foreach (var keyInfo in lstCartesian)
                                            {
                                                // Every combination value's dimension code must
                                                // occur in the token's dimension string, for example
                                                // "[X001" taken from "[X001~+~ ~+~A01]".
                                                if (strTempExceptDimeInfo.Contains(keyInfo.Split(new string[] { "~+~" }, StringSplitOptions.RemoveEmptyEntries)[0]) == false)
                                                {
                                                    isExceptGlobalSimpleValue = false;
                                                    break;
                                                }
                                            }

                                            if (isExceptGlobalSimpleValue)
                                            {
                                                // ReWriteType[2] 中 1:取会计下级科目数据 2:仅取会计科目本身的数据 0:表示手动录入值仅按会计科目明细累计，或者表示关向分析的拆分账目的科目本身不用取数 
                                                string strAcctNumberToRewriteFormula = item.Trim(new char[] { '[', ']' });
                                                strAcctNumberToRewriteFormula = string.Format("{0}|{1}", strAcctNumberToRewriteFormula, strDimeFormula);
                                                if (strReAcctFetchType == "C")
                                                {
                                                    // ReWriteType[2] 中 1:取会计下级科目数据 2:仅取会计科目本身的数据 0:表示手动录入值仅按会计科目明细累计，或者表示关向分析的拆分账目的科目本身不用取数 
                                                    strRewritedFormula = string.Format("Acct(\"\",\"{0}\",\"{1}\",\"\",0,1,1)", strAcctNumberToRewriteFormula, strReAcctFetchType);
                                                }
                                                else
                                                {
                                                    strRewritedFormula = string.Format("Acct(\"\",\"{0}\",\"{1}\",\"\",0,0,0)", strAcctNumberToRewriteFormula, strReAcctFetchType);
                                                }
                                                forCacuRealValueInfo.Add(strRewritedFormula);
                                            }
                                        }
                                    }
                                    // The token is replaced whether or not it was rewritten, so
                                    // each token ends as either Acct(...) or Const(0).
                                    strAcctNumber = strAcctNumber.Replace(item, strRewritedFormula);
                                }
                            }

                            #region [转换后公式优化：拆分成若干个子公式进行操作]
                            if (strAcctNumber.Contains("Acct"))
                            {
                                if (sqlBuilder.Length > 0)
                                {
                                    sqlBuilder.Append("+");
                                }

                                if (reAcctRetType == NetWorthType.Positive)
                                {
                                    // Max(abc,0)
                                    sqlBuilder.Append($"Max({strAcctNumber},0)");
                                }
                                else
                                {
                                    sqlBuilder.Append($"Min({strAcctNumber},0)");
                                }

                                if (counter > 0)
                                {
                                    if (counter % 100 == 0)
                                    {
                                        forCacuRealValueSql.Add(sqlBuilder.ToString());
                                        sqlBuilder.Clear();
                                    }
                                }
                                counter++;
                            }
                            #endregion [转换后公式优化：拆分成若干个子公式进行操作]
                        }

                        // Closes this account's last partial chunk before the next account starts.
                        if (sqlBuilder.Length > 0)
                        {
                            forCacuRealValueSql.Add(sqlBuilder.ToString());
                            sqlBuilder.Clear();
                        }
                    }
                }

                // Item2 is the distinct set of Acct calls in no guaranteed order. Item1 keeps the
                // order in which the chunks were produced.
                result = new Tuple<List<string>, List<string>>(forCacuRealValueSql, forCacuRealValueInfo.ToList());
            }
            finally
            {
                // 删除可能创建的临时表
                var tmpTableService = ServiceHelper.GetService<ITemporaryTableService>();
                // Each recorded table is dropped with its own call, and blank names are skipped.
                if (shouldDeleteTmpTables.Count > 0)
                {
                    foreach (var tmpTable in shouldDeleteTmpTables)
                    {
                        if (string.IsNullOrWhiteSpace(tmpTable))
                        {
                            continue;
                        }

                        tmpTableService.DropTable(ctx, new HashSet<string> { tmpTable });
                        // GetVoucherVirPostBalanceTmp no longer hands out the dropped table's name.
                        object tmpTableCacheKey = System.Runtime.Remoting.Messaging.CallContext.GetData(GetCacheKey(ctx, tmpTable, "GetVoucherVirPostBalanceTmp"));
                        System.Runtime.Remoting.Messaging.CallContext.FreeNamedDataSlot(Convert.ToString(tmpTableCacheKey));
                    }
                }
            }

            // 将当前各个数据集合的上下文缓存到线程里面
            System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, result);

            // Only a run that completes reaches the caching step, so after an exception the next
            // call repeats the whole expansion.
            return result;
        }

        /// <summary>
        /// 适应形如：X001~+~X002~+~X003的组合
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="strFetchType">取值类型</param>
        /// <param name="arrayDimeInfos">索引组</param>
        /// <param name="shouldDeleteTmpTables">需要删除的临时表</param>
        /// <returns></returns>
        private static List<List<string>> GetCartesianFlexInfos(Context ctx, string strFetchType, string[] arrayDimeInfos, HashSet<string> shouldDeleteTmpTables)
        {
            // The dictionary keys carry the dimension code in Item1, and each value lists that
            // dimension's detail entries, with the number in Item1.
            Dictionary<Tuple<string, string>, List<Tuple<string, string>>> map = GetFlexToDetailNumberName(ctx, strFetchType, arrayDimeInfos, shouldDeleteTmpTables, null);
            List<List<string>> result = new List<List<string>>();
            foreach (var item in map)
            {
                HashSet<string> dimeItems = new HashSet<string>();
                foreach (var dime in item.Value)
                {
                    // With dimension "X001" and detail "A01", the format gives "[X001~+~ ~+~A01]".
                    // Splitting on "~+~" later yields "[X001", " " and "A01]", and callers use the
                    // first part as the dimension code.
                    var strValue = string.Format("[{1}{0}{2}{0}{3}]", "~+~", item.Key.Item1, " ", dime.Item1);
                    dimeItems.Add(strValue);
                }

                result.Add(dimeItems.ToList());
            }

            // Duplicate values within one dimension were removed by the HashSet. Each row of the
            // product is treated by the caller as one combination, joined with '|'.
            result = CommonHelper.CartesianProduct(result);
            return result;
        }

        /// <summary>
        /// 由用户传入的参数，提取科目编码和表达式里面的数据源信息映射
        /// 形如：["1001-[]":<["[X001~+~X002]","[1002~+~0]"]>
        /// </summary>
        /// <param name="strOriReAcctFormula"></param>
        /// <returns>返回字符串【字典 科目编码 - (字典 字符串数组，每个数组包含2个元素，第一个代表表达式 []，第二个代表组合值)】</returns>
        public static Dictionary<string, Tuple<string, string[]>> GetAcctNumberWithCToDimeInfos(string strOriReAcctFormula)
        {
            // Keys are account tokens such as "[1001]". A later occurrence of the same account
            // overwrites the earlier entry.
            Dictionary<string, Tuple<string, string[]>> result = new Dictionary<string, Tuple<string, string[]>>();
            // abc["1234|1111|affect"]+"abc[哈哈@###哈哈@@|zz]@@哈哈哈|#ZZZZ"+abc["1234"]+abc["1234|0"]+abc["1234||||||||||||||||||||"]
            List<string> arrayDimeInfosInAcctNumber = GetAcctNumberWithDimeArray(strOriReAcctFormula);
            foreach (var item in arrayDimeInfosInAcctNumber)
            {
                // 从 abc["1234|1111|affect"] 得到 abc["1234"]
                string strAcctAbbrNumber = item.Split(new string[] { "]|[" }, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd(']') + "]";
                // 从 abc["1234|1111|affect"] 得到 1111|affect
                string strOriDimeInfo = item.Replace(strAcctAbbrNumber, "").Trim(new char[] { '|' });
                List<string> lstDimInfos = new List<string>();
                // "[X001~+~A]|[X002~+~B]" splits at "]|[" into "[X001~+~A" and "X002~+~B]", and
                // the missing brackets are restored below.
                foreach (var d in strOriDimeInfo.Split(new string[] { "]|[" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string tempDim = d;
                    if (!tempDim.EndsWith("]"))
                    {
                        tempDim += "]";
                    }

                    if (!tempDim.StartsWith("["))
                    {
                        tempDim = "[" + tempDim;
                    }

                    lstDimInfos.Add(tempDim);
                }

                // Item1 has leading and trailing '|' removed, so an account written with only
                // empty separators ends with an empty string and an empty array.
                result[strAcctAbbrNumber] = new Tuple<string, string[]>(strOriDimeInfo, lstDimInfos.ToArray());
            }

            return result;
        }

        private static Dictionary<string, string> GetAcctNumberWithCToDimeInfo(string strOriReAcctFormula)
        {
            // Same parsing as GetAcctNumberWithCToDimeInfos, but each account keeps only its
            // trimmed dimension string.
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<string> arrayDimeInfosInAcctNumber = GetAcctNumberWithDimeArray(strOriReAcctFormula);
            // 关键技巧：将复制公式限定为数子、字母、下划线，这样无需担心含有特殊符号导致的问题
            // 举例子：abc["1234|1111|affect"]+"abc[哈哈@###哈哈@@|zz]@@哈哈哈|#ZZZZ"+abc["1234"]+abc["1234|0"]+abc["1234||||||||||||||||||||"]
            foreach (var item in arrayDimeInfosInAcctNumber)
            {
                // 从 abc["1234|1111|affect"] 得到 abc["1234"]
                string strAcctAbbrNumber = item.Split(new string[] { "]|[" }, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd(']') + "]";
                // 从 abc["1234|1111|affect"] 得到 1111|affect
                string strOriDimeInfo = item.Replace(strAcctAbbrNumber, "").Trim(new char[] { '|' });
                result[strAcctAbbrNumber] = strOriDimeInfo;
            }

            return result;
        }

        public static List<string> GetAcctNumberWithDimeArray(string strReAcctFormula)
        {
            // Terms are split only at "]-[" and "]+[", which drops the operators themselves. For
            // example, "[1001]|[X001~+~A]+[1002]-[1003]" gives "[1001]|[X001~+~A", "1002" and
            // "1003]", and the brackets are restored below. Other operators, or an operator
            // followed by a space, do not separate terms.
            string[] arrayDimeInfosInAcctNumber = strReAcctFormula.Split(new string[] { "]-[", "]+[" }, StringSplitOptions.RemoveEmptyEntries);
            // 关键技巧：将复制公式限定为数子、字母、下划线，这样无需担心含有特殊符号导致的问题
            // 举例子：abc["1234|1111|affect"]+"abc[哈哈@###哈哈@@|zz]@@哈哈哈|#ZZZZ"+abc["1234"]+abc["1234|0"]+abc["1234||||||||||||||||||||"]
            List<string> result = new List<string>();
            foreach (var item in arrayDimeInfosInAcctNumber)
            {
                string tempItem = item;
                if (!tempItem.EndsWith("]"))
                {
                    tempItem += "]";
                }
                if (!tempItem.StartsWith("["))
                {
                    tempItem = "[" + tempItem;
                }

                result.Add(tempItem);
            }

            return result;
        }

        private static bool IsUseMemoryDB(Context ctx)
        {
            // TOP 1 without ORDER BY reads any one matching row, and the value is returned as a
            // bool.
            string sql_str = "SELECT TOP 1 FVALUE FROM T_CR_SYSPARAMETER WHERE FKEY='FIsUseMemoryDB'";
            return DBUtils.ExecuteScalar<bool>(ctx, sql_str, false);
        }
    }
}
