using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Exception = System.Exception;

namespace BatchDwgLayerRename
{
    public partial class Commands
    {
        // モデル空間・用紙空間・ブロック定義の全図形を、変換マップに従って変換先レイヤーへ移す
        // keepBlockLayer0 のときはブロック定義（レイアウト以外）内のレイヤー0の図形を動かさない
        private LayerMoveResult MoveAllEntities(Database db, Transaction tr, Dictionary<string, string> layerMap, bool keepBlockLayer0)
        {
            var result = new LayerMoveResult();
            if (layerMap.Count == 0)
            {
                return result;
            }

            ForEachEntity(db, tr, (btr, ent) =>
            {
                string src = ent.Layer;
                if (!layerMap.TryGetValue(src, out string dst))
                {
                    return;
                }
                if (keepBlockLayer0 && !btr.IsLayout && src == "0")
                {
                    return;
                }

                try
                {
                    ent.UpgradeOpen();
                    ent.Layer = dst;
                    result.SuccessCount++;
                }
                catch (Exception)
                {
                    result.FailureCount++;
                    result.FailedLayers[src] = result.FailedLayers.TryGetValue(src, out int n) ? n + 1 : 1;
                }
            });
            return result;
        }

        // LAYDEL 相当の前処理: 指定レイヤーに残っている図形を全ブロックから削除する
        private void EraseEntitiesOnLayer(Database db, Transaction tr, string layerName)
        {
            ForEachEntity(db, tr, (btr, ent) =>
            {
                if (string.Equals(ent.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                {
                    ent.UpgradeOpen();
                    ent.Erase(true);
                }
            });
        }

        // 対比表の図形数列: レイヤーごとの図形数（全ブロック）
        private Dictionary<string, int> CountEntitiesPerLayer(Database db, Transaction tr)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            ForEachEntity(db, tr, (btr, ent) =>
            {
                counts[ent.Layer] = counts.TryGetValue(ent.Layer, out int n) ? n + 1 : 1;
            });
            return counts;
        }

        // 外部参照を除く全ブロックテーブルレコードの図形を順に渡す
        private static void ForEachEntity(Database db, Transaction tr, Action<BlockTableRecord, Entity> action)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                if (btr.IsFromExternalReference)
                {
                    continue;
                }
                foreach (ObjectId entId in btr)
                {
                    if (tr.GetObject(entId, OpenMode.ForRead) is Entity ent)
                    {
                        action(btr, ent);
                    }
                }
            }
        }
    }
}
