namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// 상호작용으로 열리는 패널의 종류.
    /// <para>클라이언트는 UiOpened 로 이 값을 보낸다.</para>
    /// </summary>
    public enum UiPanel : byte
    {
        /// <summary>어떤 패널도 연동하지 않음.</summary>
        None = 0,
        /// <summary>퀘스트 수락 패널.</summary>
        Quest = 1,
        /// <summary>콤보 기록 패널.</summary>
        Combo = 2,
        /// <summary>로그아웃.</summary>
        Logout = 3,
        /// <summary>포탈과 연동하여 로비에 진입하는 패널.</summary>
        Portal2Lobby = 4,
        /// <summary>회원가입/로그인(계정) 패널.</summary>
        Account = 5,
    }
}
