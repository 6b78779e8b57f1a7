/*
 * Classifies a molecule as large when its data source reports more than ten atoms, so exactly ten
 * counts as not large.
 */
namespace JALNORIO.SOLTETO
{
    public class MoleculeAnalyzer
    {
        private readonly IAtomDataSource _dataSource;

        public MoleculeAnalyzer(IAtomDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        /// <summary>
        /// 根據原子數量，回傳是否為大分子
        /// </summary>
        public bool IsLargeMolecule() => _dataSource.GetAtomCount() > 10;
    }
}
